/*
 * Creates profile folders with fresh GUID names under one root and deletes them with retries.
 */
namespace SlateBrowser.Tor;

public sealed class TorProfileStore(string directory)
{
public string DirectoryPath{get;}=Path.GetFullPath(directory);
public string Create(){string path=Path.Combine(DirectoryPath,Guid.NewGuid().ToString("N"));Directory.CreateDirectory(path);return path;}
public async Task DeleteAllAsync(){if(Directory.Exists(DirectoryPath))foreach(var path in Directory.GetDirectories(DirectoryPath))await DeleteAsync(path);}
public async Task DeleteAsync(string path)
{
string full=Path.GetFullPath(path);
// Only direct children of the root whose names parse as "N" GUIDs may be deleted.
if(!string.Equals(Path.GetDirectoryName(full),DirectoryPath,StringComparison.OrdinalIgnoreCase)||!Guid.TryParseExact(Path.GetFileName(full),"N",out _))throw new IOException("Refused an unexpected Tor profile cleanup path.");
// Retries 40 times, 100 ms apart; the last failure propagates.
for(int attempt=0;attempt<40;attempt++)
try{if(Directory.Exists(full))Directory.Delete(full,true);break;}catch(IOException)when(attempt<39){await Task.Delay(100);}catch(UnauthorizedAccessException)when(attempt<39){await Task.Delay(100);}
}
}
