/*
 * Parses Adblock Plus filter text line by line. Element-hiding rules go into per-site and generic
 * tables, and network rules into two indexes, one for blocking rules and one for @@ exceptions.
 * Each network rule is filed under the rarest whole word token its pattern guarantees, or in a
 * fallback list when it has none. Matches tests the fallback list, then only the buckets whose
 * token appears as a word run in the lowercased request address. Selectors gathers hiding
 * selectors for a site and its parent domains and drops those that a #@# exception covers.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace SlateBrowser.Services;

/// <summary>Adblock Plus filter text (EasyList, EasyPrivacy) compiled for matching: network rules indexed by a token, element hiding by site.</summary>
public sealed class AdFilterRules
{
    /// <summary>
    /// A name's position gives its bit in a rule's type mask: "image" is 1&lt;&lt;1 = 2, "other" is
    /// 1&lt;&lt;11.
    /// </summary>
    static readonly string[] TypeNames = ["script", "image", "stylesheet", "font", "media", "xmlhttprequest", "subdocument", "document", "ping", "websocket", "popup", "other", "elemhide", "generichide"];
    static readonly Dictionary<string, int> Types = TypeNames.Select((name, i) => (name, bit: 1 << i)).ToDictionary(t => t.name, t => t.bit);
    // Without type options a rule applies to every type except these, as in Adblock Plus.
    static readonly int DefaultTypes = (1 << TypeNames.Length) - 1 & ~(Types["document"] | Types["elemhide"] | Types["generichide"] | Types["popup"]);
    // Second-level labels under a country code that are not themselves sites (example.co.uk).
    static readonly HashSet<string> SharedSecondLevels = ["co", "com", "net", "org", "gov", "edu", "ac", "or", "ne", "go"];

    /// <summary>
    /// blocking holds plain rules and allowing holds @@ rules; Matches picks one by its exception
    /// flag.
    /// </summary>
    readonly Index blocking = new(), allowing = new();
    /// <summary>
    /// Selectors with no domain list, which apply on every site.
    /// </summary>
    readonly List<string> generic = [];
    /// <summary>
    /// Selectors with only ~domains; they apply everywhere except where an exclusion decides.
    /// </summary>
    readonly List<(string Selector, Domain[] Domains)> genericExcept = [];
    /// <summary>
    /// Keyed by each included domain, but each entry keeps the full domain list so that ~subdomain
    /// exclusions still apply.
    /// </summary>
    readonly Dictionary<string, List<(string Selector, Domain[] Domains)>> bySite = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by selector; each #@# rule adds its own domain list.
    /// </summary>
    readonly Dictionary<string, List<Domain[]>> hidingExceptions = new(StringComparer.Ordinal);

    public AdFilterRules(string text)
    {
        using var reader = new StringReader(text);
        for (string? line = reader.ReadLine(); line is not null; line = reader.ReadLine())
        {
            line = line.Trim();
            // Skips blank lines, "!" comments and bracketed header lines.
            if (line.Length == 0 || line[0] == '!' || line[0] == '[' && line[^1] == ']') continue;
            // Lines that are not hiding rules are treated as network rules.
            if (!AddHiding(line)) AddNetwork(line);
        }
    }

    /// <summary>Whether a blocking (or, with exception, an allowing) rule matches this request of this type from this page.</summary>
    public bool Matches(string? url, string? page, string type, bool exception)
    {
        // Relative or unparseable URLs never match.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        string address = url!.ToLowerInvariant();
        int scheme = address.IndexOf("://", StringComparison.Ordinal);
        int hostStart = scheme < 0 ? address.Length : scheme + 3;
        int hostEnd = address.IndexOfAny(['/', '?', '#'], hostStart);
        Uri.TryCreate(page, UriKind.Absolute, out var pageUri);
        // Unknown type names count as "other". ThirdParty compares registrable domains; with no
        // valid page, the request's domain is compared with an empty string.
        var request = new Request(address, hostStart, hostEnd < 0 ? address.Length : hostEnd,
            Types.GetValueOrDefault(type, Types["other"]), Party(uri) != (pageUri is null ? "" : Party(pageUri)), pageUri is null ? "" : Host(pageUri));
        var index = exception ? allowing : blocking;
        // Rules with no token must be tried on every request.
        foreach (var rule in index.Rest) if (rule.Test(request)) return true;
        // The alternate lookup finds spans of the address without allocating a string per word.
        var tokens = index.Tokens.GetAlternateLookup<ReadOnlySpan<char>>();
        for (int i = 0; i < address.Length;)
        {
            if (!Word(address[i])) { i++; continue; }
            int end = i;
            while (end < address.Length && Word(address[end])) end++;
            if (end - i >= 2 && tokens.TryGetValue(address.AsSpan(i, end - i), out var rules))
                foreach (var rule in rules) if (rule.Test(request)) return true;
            i = end;
        }
        return false;
    }

    /// <summary>Element hiding selectors for a site, including its parent domains' rules, minus #@# exceptions; generic ones left out when genericHide.</summary>
    public string[] Selectors(string site, bool genericHide)
    {
        // seen keeps each selector once, even when generic and site rules repeat it.
        var found = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        void Add(string selector)
        {
            // The selector is dropped when any #@# exception list for it applies to the site.
            if (seen.Add(selector) && !(hidingExceptions.TryGetValue(selector, out var exceptions) && exceptions.Any(d => Applies(d, site)))) found.Add(selector);
        }
        // genericHide suppresses every selector that is not filed under an included domain.
        if (!genericHide)
        {
            foreach (string selector in generic) Add(selector);
            foreach (var (selector, domains) in genericExcept) if (Applies(domains, site)) Add(selector);
        }
        // Walks "a.example.com", "example.com", "com" in turn. Rules found there are still checked
        // with Applies against the full site, so an excluded subdomain stays excluded.
        for (string host = site; host.Length > 0; host = host.IndexOf('.') is var dot and >= 0 ? host[(dot + 1)..] : "")
            if (bySite.TryGetValue(host, out var rules))
                foreach (var (selector, domains) in rules) if (Applies(domains, site)) Add(selector);
        return [.. found];
    }

    // site##selector, site#@#selector; extended syntax (#?#, #$#, #%#, ##+js, ##^) is recognised and skipped.
    bool AddHiding(string line)
    {
        // hash is the first '#' and marker the second; at most two characters may lie between them
        // ("##", "#@#", "#@?#").
        int hash = line.IndexOf('#');
        int marker = hash < 0 ? -1 : line.IndexOf('#', hash + 1);
        if (marker < 0 || marker - hash > 3) return false;
        var kind = line.AsSpan(hash + 1, marker - hash - 1);
        // Any other text between the marks, for example "#a#", means the line is not a hiding
        // rule.
        if (kind is not ("" or "@" or "?" or "$" or "%" or "@?" or "@$" or "@%")) return false;
        string selector = line[(marker + 1)..].Trim();
        // Extended kinds, scriptlets and "^" HTML filters return true, so they are consumed
        // without being stored.
        if (kind is not ("" or "@") || selector.Length == 0 || selector.StartsWith("+js(") || selector.StartsWith('^')) return true;
        // Text before the first '#' is the comma-separated domain list; for "##.ad" it is empty,
        // so the rule is generic.
        var domains = Domains(line[..hash].Split(','));
        if (kind is "@") Add(hidingExceptions, selector, domains);
        else if (domains.Length == 0) generic.Add(selector);
        else if (!domains.Any(d => d.Include)) genericExcept.Add((selector, domains));
        else foreach (var domain in domains.Where(d => d.Include)) Add(bySite, domain.Name, (selector, domains));
        return true;
    }

    void AddNetwork(string line)
    {
        // "@@" marks an exception, which goes into the allowing index.
        bool exception = line.StartsWith("@@");
        string text = exception ? line[2..] : line;
        int types = 0, excluded = 0;
        bool? thirdParty = null;
        Domain[]? domains = null;
        int dollar = text.LastIndexOf('$');
        // Options start at the last '$' only when a letter or '~' follows it, as in
        // "||ads.example.com^$script,third-party"; any other '$' stays part of the pattern.
        if (dollar >= 0 && dollar + 1 < text.Length && (char.IsAsciiLetter(text[dollar + 1]) || text[dollar + 1] == '~'))
        {
            foreach (string option in text[(dollar + 1)..].ToLowerInvariant().Split(','))
            {
                bool negated = option.StartsWith('~');
                string name = negated ? option[1..] : option;
                // "~third-party" sets false, meaning the rule applies to first-party requests
                // only.
                if (name == "third-party") thirdParty = !negated;
                else if (!negated && name.StartsWith("domain=")) domains = Domains(name[7..].Split('|'));
                else if (Types.TryGetValue(name, out int bit)) { if (negated) excluded |= bit; else types |= bit; }
                else return; // an option this engine doesn't know: the rule is skipped
            }
            // Cuts the options off so only the pattern remains.
            text = text[..dollar];
        }
        // "$~script" gives DefaultTypes without the script bit; "$image" gives the image bit
        // alone.
        types = (types == 0 ? DefaultTypes : types) & ~excluded;
        string pattern = text.ToLowerInvariant();
        Regex? regex = null;
        var anchor = Anchor.None;
        bool end = false;
        // "/.../" is a regular expression compiled from the original-case text; an invalid one
        // drops the rule.
        if (pattern.Length > 2 && pattern[0] == '/' && pattern[^1] == '/')
        {
            try { regex = new Regex(text[1..^1], RegexOptions.IgnoreCase | RegexOptions.CultureInvariant); }
            catch (ArgumentException) { return; }
        }
        else
        {
            // "||" anchors to the start of a host label, "|" to the start of the address, and a
            // trailing "|" to its end.
            if (pattern.StartsWith("||")) { anchor = Anchor.Host; pattern = pattern[2..]; }
            else if (pattern.StartsWith('|')) { anchor = Anchor.Start; pattern = pattern[1..]; }
            if (pattern.EndsWith('|')) { end = true; pattern = pattern[..^1]; }
        }
        var index = exception ? allowing : blocking;
        var rule = new Rule(anchor == Anchor.None ? "*" + pattern : pattern, anchor, end, types, thirdParty, domains, regex);
        // Regex rules are never tokenised and always join Rest.
        string? token = regex is null ? Token(pattern, anchor != Anchor.None, end, index.Tokens) : null;
        if (token is null) index.Rest.Add(rule);
        else Add(index.Tokens, token, rule);
    }

    // The token is a run of word characters that the pattern bounds on both sides, so it is a whole run in every
    // address the rule matches; the least used one keeps the buckets small.
    static string? Token(string pattern, bool anchored, bool end, Dictionary<string, List<Rule>> tokens)
    {
        string? best = null;
        int bestCount = int.MaxValue;
        for (int i = 0; i < pattern.Length;)
        {
            if (!Word(pattern[i])) { i++; continue; }
            int j = i;
            while (j < pattern.Length && Word(pattern[j])) j++;
            // A run qualifies only when it is at least two characters long and has a non-'*'
            // boundary on each side. At the pattern start that boundary must be an anchor, and at
            // the end a trailing '|'. "||ads.example.com^" offers ads, example and com.
            if (j - i >= 2 && (i > 0 ? pattern[i - 1] != '*' : anchored) && (j < pattern.Length ? pattern[j] != '*' : end))
            {
                string token = pattern[i..j];
                int count = tokens.TryGetValue(token, out var rules) ? rules.Count : 0;
                // The fewest rules filed so far wins, then the longest token. The first candidate
                // always wins on count, so best is set before any length comparison.
                if (count < bestCount || count == bestCount && token.Length > best!.Length) { best = token; bestCount = count; }
            }
            i = j;
        }
        return best;
    }

    /// <summary>
    /// Letters here are lowercase only; addresses and patterns are lowercased before matching.
    /// </summary>
    static bool Word(char c) => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '%';

    // ^ matches anything but a letter, a digit, _ - . %, or the end of the address.
    static bool Separator(char c) => c < 128 && !char.IsAsciiLetterOrDigit(c) && c is not ('_' or '-' or '.' or '%');

    // Matches pattern (* any run, ^ a separator) against text from position from; with end the match must reach the end.
    static bool Glob(string pattern, string text, int from, bool end)
    {
        // star is the pattern position after the last '*', and mark is where that star's run
        // currently ends in the text. "*ad^" against "/ad/" first fails at '/', then retries from
        // position 1 and succeeds.
        int p = 0, t = from, star = -1, mark = 0;
        while (true)
        {
            if (p < pattern.Length && pattern[p] == '*') { star = ++p; mark = t; continue; }
            // A used-up pattern succeeds unless end demands the whole text; otherwise it
            // backtracks like any mismatch.
            if (p == pattern.Length) { if (!end || t == text.Length) return true; }
            else if (t < text.Length && (pattern[p] == '^' ? Separator(text[t]) : pattern[p] == text[t])) { p++; t++; continue; }
            else if (t == text.Length && pattern[p] == '^') { p++; continue; }
            // With no earlier '*', or once the star's run covers the rest of the text, no match is
            // possible.
            if (star < 0 || mark == text.Length) return false;
            p = star;
            t = ++mark;
        }
    }

    /// <summary>
    /// Names are trimmed and lowercased, and a leading '~' marks an exclusion; empty entries and a
    /// bare "~" are dropped.
    /// </summary>
    static Domain[] Domains(IEnumerable<string> names) =>
        [.. names.Select(n => n.Trim().ToLowerInvariant()).Where(n => n.Trim('~').Length > 0).Select(n => n[0] == '~' ? new Domain(n[1..], false) : new Domain(n, true))];

    // The most specific listed domain (host itself or a parent) decides; with none listed, only ~domains leave the rest in.
    static bool Applies(Domain[] domains, string host)
    {
        int best = -1;
        bool applies = false, included = false;
        foreach (var (name, include) in domains)
        {
            included |= include;
            // A suffix needs a '.' before it, so "badexample.com" does not match "example.com".
            if (name.Length > best && (host == name || host.EndsWith(name, StringComparison.Ordinal) && host[^(name.Length + 1)] == '.'))
            {
                best = name.Length;
                applies = include;
            }
        }
        return best < 0 ? !included : applies;
    }

    /// <summary>
    /// IdnHost gives the punycode form; a trailing dot from a fully qualified name is trimmed.
    /// </summary>
    static string Host(Uri uri) => uri.IdnHost.TrimEnd('.').ToLowerInvariant();

    // The registrable domain, kept simple: the last two labels, or three under a shared second level of a
    // two-letter country code (example.co.uk). IP addresses stand for themselves.
    static string Party(Uri uri)
    {
        string host = Host(uri);
        if (uri.HostNameType != UriHostNameType.Dns) return host;
        string[] labels = host.Split('.');
        // "a.b.example.co.uk" keeps three labels, giving "example.co.uk". "news.example.com" keeps
        // two. A single label such as "localhost" keeps itself.
        int keep = labels.Length > 2 && labels[^1].Length == 2 && SharedSecondLevels.Contains(labels[^2]) ? 3 : 2;
        return string.Join('.', labels[^Math.Min(keep, labels.Length)..]);
    }

    /// <summary>
    /// Finds or creates the key's slot with one lookup, creating the list the first time a key
    /// appears.
    /// </summary>
    static void Add<T>(Dictionary<string, List<T>> map, string key, T value) => (CollectionsMarshal.GetValueRefOrAddDefault(map, key, out _) ??= []).Add(value);

    enum Anchor { None, Start, Host }

    readonly record struct Domain(string Name, bool Include);

    /// <summary>
    /// HostStart and HostEnd index into Address; Type holds a single type bit.
    /// </summary>
    readonly record struct Request(string Address, int HostStart, int HostEnd, int Type, bool ThirdParty, string PageHost);

    sealed class Index
    {
        public readonly Dictionary<string, List<Rule>> Tokens = new(StringComparer.Ordinal);
        public readonly List<Rule> Rest = [];
    }

    sealed record Rule(string Pattern, Anchor Anchor, bool End, int Types, bool? ThirdParty, Domain[]? Domains, Regex? Regex)
    {
        /// <summary>
        /// Tests the type bit, party and page domains before the costlier pattern match; a null
        /// ThirdParty accepts either party.
        /// </summary>
        public bool Test(in Request request) =>
            (Types & request.Type) != 0
            && (ThirdParty is not { } third || third == request.ThirdParty)
            && (Domains is null || Applies(Domains, request.PageHost))
            && (Regex?.IsMatch(request.Address) ?? (Anchor == Anchor.Host ? AtHost(request) : Glob(Pattern, request.Address, 0, End)));

        // || matches from the start of the host or of any of its labels.
        bool AtHost(in Request request)
        {
            // Tries Glob from the host start and after each '.', so "||example.com" matches
            // "ads.example.com" but not "badexample.com".
            for (int i = request.HostStart; i < request.HostEnd; i++)
                if ((i == request.HostStart || request.Address[i - 1] == '.') && Glob(Pattern, request.Address, i, End)) return true;
            return false;
        }
    }
}
