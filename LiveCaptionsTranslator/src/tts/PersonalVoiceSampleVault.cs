/*
 * Keeps one encrypted personal-voice sample per voice on disk, in a folder per environment and
 * account. Save checks the sample and its owner, serializes it to JSON, protects the bytes under a
 * purpose string naming environment, account and voice, and swaps them in through a temporary
 * file. Load passes the same purpose string, reverses these steps and checks owner and voice
 * again. Reconcile deletes the sample files of voices missing from the given list, and the
 * plaintext JSON buffers are zeroed after use.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LiveCaptionsTranslator.translation;
namespace LiveCaptionsTranslator.tts;
public sealed class PersonalVoiceSampleVault(string directory,string environment,long accountId)
{
 private string Purpose(string voiceId)=>$"personal-voice/v1/{environment}/{accountId}/{voiceId}";
 private string PathFor(string voiceId)
 {
  // A non-positive account or a voice id that is not a GUID is rejected before any path is built,
  // so only a parsed GUID can reach the file name.
  if(accountId<=0||!Guid.TryParse(voiceId,out _))throw new InvalidDataException("音色归属无效。");
  // The folder name is the hex SHA-256 of "environment/accountId", which gives each account in
  // each environment its own folder.
  var key=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{environment}/{accountId}")));
  return Path.Combine(Path.GetFullPath(directory),key,Guid.Parse(voiceId).ToString("N")+".sample");
 }
 public void Save(PersonalVoiceSample sample)
 {
  PersonalVoiceSampleBackup.Validate(sample);
  if(sample.AccountId!=accountId||sample.Environment!=environment)throw new InvalidDataException("样本不属于当前账号。");
  var final=PathFor(sample.VoiceId);Directory.CreateDirectory(Path.GetDirectoryName(final)!);
  var json=JsonSerializer.SerializeToUtf8Bytes(sample);
  var temporary=final+"."+Guid.NewGuid().ToString("N")+".tmp";
  // The bytes go to a uniquely named temporary file that is then moved over the final path, so the
  // final file is replaced in one move; if the write or the move fails, the finally block deletes
  // the temporary file.
  try{File.WriteAllBytes(temporary,ProtectedCredentialStore.ProtectBytes(json,Purpose(sample.VoiceId)));File.Move(temporary,final,true);}
  finally{CryptographicOperations.ZeroMemory(json);if(File.Exists(temporary))File.Delete(temporary);}
 }
 public PersonalVoiceSample? Load(string voiceId)
 {
  var path=PathFor(voiceId);if(!File.Exists(path))return null;
  // Files larger than 2,000,000 bytes are refused before being read into memory.
  if(new FileInfo(path).Length>2000000)throw new InvalidDataException("本机音色样本损坏。");
  var json=ProtectedCredentialStore.UnprotectBytes(File.ReadAllBytes(path),Purpose(voiceId));
  try
  {
   var sample=JsonSerializer.Deserialize<PersonalVoiceSample>(json)??throw new InvalidDataException("本机音色样本损坏。");
   PersonalVoiceSampleBackup.Validate(sample);
   if(sample.AccountId!=accountId||sample.Environment!=environment||sample.VoiceId!=voiceId)throw new InvalidDataException("样本不属于当前音色。");
   return sample;
  }finally{CryptographicOperations.ZeroMemory(json);}
 }
 public void Delete(string voiceId){var path=PathFor(voiceId);if(File.Exists(path))File.Delete(path);}
 public void Reconcile(System.Collections.Generic.IEnumerable<string> activeVoiceIds)
 {
  // Sample files are named by the GUID in 32-digit "N" form, so active ids are normalized the same
  // way; the set is built eagerly, so an id that is not a GUID throws before anything is deleted.
  var active=activeVoiceIds.Select(id=>Guid.Parse(id).ToString("N")).ToHashSet(StringComparer.Ordinal);
  // An empty GUID yields a path inside this account's folder, and that path is used here only to
  // find the folder.
  var directory=Path.GetDirectoryName(PathFor(Guid.Empty.ToString("N")))!;
  if(!Directory.Exists(directory))return;
  foreach(var path in Directory.EnumerateFiles(directory,"*.sample"))if(!active.Contains(Path.GetFileNameWithoutExtension(path)))File.Delete(path);
 }
}
