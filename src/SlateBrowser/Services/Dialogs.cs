/*
 * Builds small modal windows in code. Dialog lays out a title, a body and a right-aligned button
 * row; each public helper fills that row with buttons that close the window with a result, then
 * awaits ShowDialog against an owner. Run wraps UI actions so that a failure is logged and shown
 * in a ChooseAsync dialog.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Serilog;

namespace SlateBrowser.Services;

/// <summary>Slate's small modal dialogs.</summary>
public static class Dialogs
{
    public static Button Button(string text, Action action)
    {
        var button = new Button { Content = text };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// SizeToContent lets the window fit its text, kept between the minimum width of 360 and the
    /// maximum of 560.
    /// </summary>
    static Window Dialog(string title, Control body, StackPanel buttons) => new()
    {
        Title = title, SizeToContent = SizeToContent.WidthAndHeight, CanResize = false, MinWidth = 360, MaxWidth = 560,
        WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
        Content = new StackPanel { Margin = new Thickness(24), Spacing = 16, Children = {
            new TextBlock { Text = title, FontSize = 19, FontWeight = FontWeight.SemiBold }, body, buttons } }
    };

    static StackPanel Buttons() => new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };

    /// <summary>Asks a question; returns the chosen text, or "" when the dialog is closed.</summary>
    public static async Task<string> ChooseAsync(Window owner, string title, string message, params string[] choices)
    {
        var buttons = Buttons();
        var dialog = Dialog(title, new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 500 }, buttons);
        // Each button closes the dialog with its own text as the result; closing from the title
        // bar yields null, which becomes "".
        foreach (var choice in choices) buttons.Children.Add(Button(choice, () => dialog.Close(choice)));
        return await dialog.ShowDialog<string?>(owner) ?? "";
    }

    /// <summary>Edits labelled values; null when cancelled.</summary>
    public static async Task<string[]?> EditAsync(Window owner, string title, params (string Label, string Value)[] fields)
    {
        var boxes = fields.Select(f => new TextBox { Text = f.Value, MinWidth = 420 }).ToArray();
        var body = new StackPanel { Spacing = 6 };
        for (int i = 0; i < fields.Length; i++) { body.Children.Add(new TextBlock { Text = fields[i].Label }); body.Children.Add(boxes[i]); }
        var buttons = Buttons();
        var dialog = Dialog(title, body, buttons);
        buttons.Children.Add(Button("Cancel", () => dialog.Close(null)));
        // Values come back trimmed and in field order, with null text turned into "".
        var save = Button("Save", () => dialog.Close(boxes.Select(b => b.Text?.Trim() ?? "").ToArray()));
        // IsDefault lets Enter trigger Save.
        save.IsDefault = true; buttons.Children.Add(save);
        // The first box gets keyboard focus once the window has opened.
        dialog.Opened += (_, _) => boxes.FirstOrDefault()?.Focus();
        return await dialog.ShowDialog<string[]?>(owner);
    }

    /// <summary>Runs an action from the UI and shows its failure instead of losing it.</summary>
    public static async void Run(Window owner, Func<Task> action)
    {
        // As an async void method, Run returns to its caller at the first await, so every failure
        // has to be handled here.
        try { await action(); }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Only the exception type goes to the log; its message is shown in the dialog.
            Log.Warning("Action failed: {ErrorType}", ex.GetType().Name);
            // The dialog opens only over a visible owner, and a failure of the dialog itself is
            // only logged.
            try { if (owner.IsVisible) await ChooseAsync(owner, "Slate Browser", ex.Message, "OK"); }
            catch (Exception shown) { Log.Warning("Error dialog failed: {ErrorType}", shown.GetType().Name); }
        }
    }
}
