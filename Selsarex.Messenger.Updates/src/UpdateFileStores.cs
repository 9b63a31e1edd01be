using System.Text.Json;
namespace Selsarex.Messenger.Updates;
/// <summary>
/// Keeps the update ledger in one JSON file. A missing file reads as null (no ledger yet); a damaged
/// one throws, so checks fail instead of forgetting the anti-rollback state.
/// </summary>
public sealed class FileUpdateStateStore(string path):IUpdateStateStore{
 public UpdateLedger Read()=>File.Exists(path)?JsonSerializer.Deserialize<UpdateLedger>(File.ReadAllBytes(path))??throw new UpdateFailure("UPDATE_LEDGER_INVALID"):null!;
 public void Write(UpdateLedger value)=>Replace(path,JsonSerializer.SerializeToUtf8Bytes(value));
 /// <summary>
 /// Writes an owner-only temporary file beside the target and moves it over, so a reader never sees
 /// half a file.
 /// </summary>
 internal static void Replace(string path,byte[] bytes){Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
  try{using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){if(!OperatingSystem.IsWindows())File.SetUnixFileMode(temporary,UnixFileMode.UserRead|UnixFileMode.UserWrite);stream.Write(bytes);stream.Flush(true);}File.Move(temporary,path,true);}finally{File.Delete(temporary);}}
}
/// <summary>
/// Keeps the user's update choices in one file, encoded for this profile; UpdateManager falls back to
/// the defaults when the file is unreadable or belongs to another profile.
/// </summary>
public sealed class FileUpdatePreferencesStore(UpdateProfile profile,string path):IUpdatePreferencesStore{
 public UpdatePreferences Read()=>File.Exists(path)?UpdatePreferencesCodec.Decode(profile,File.ReadAllBytes(path)):new(true,false,false);
 public void Write(UpdatePreferences value)=>FileUpdateStateStore.Replace(path,UpdatePreferencesCodec.Encode(profile,value));
}
