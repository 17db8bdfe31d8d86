/*
 * Checks that a personal-voice sample is a canonical 44-byte-header wave with PCM format, one
 * channel, 24,000 Hz, 48,000 bytes per second, 2-byte blocks and 16 bits. Its RIFF and data sizes
 * must match the array length, it must last 5 to 20 seconds, and it must be neither too quiet nor
 * clipped. Each failure throws InvalidDataException.
 */
using System;
using System.Buffers.Binary;
using System.IO;
namespace LiveCaptionsTranslator.tts;
internal static class PersonalVoiceWave
{
 public static void Validate(byte[]? wave)
 {
  if(wave is null||wave.Length<44||wave.Length>1_000_000||!wave.AsSpan(0,4).SequenceEqual("RIFF"u8)||!wave.AsSpan(8,4).SequenceEqual("WAVE"u8)
   ||!wave.AsSpan(12,4).SequenceEqual("fmt "u8)||BinaryPrimitives.ReadInt32LittleEndian(wave.AsSpan(16,4))!=16
   ||BinaryPrimitives.ReadInt16LittleEndian(wave.AsSpan(20,2))!=1||BinaryPrimitives.ReadInt16LittleEndian(wave.AsSpan(22,2))!=1
   ||BinaryPrimitives.ReadInt32LittleEndian(wave.AsSpan(24,4))!=24000||BinaryPrimitives.ReadInt32LittleEndian(wave.AsSpan(28,4))!=48000
   ||BinaryPrimitives.ReadInt16LittleEndian(wave.AsSpan(32,2))!=2||BinaryPrimitives.ReadInt16LittleEndian(wave.AsSpan(34,2))!=16
   ||!wave.AsSpan(36,4).SequenceEqual("data"u8)||BinaryPrimitives.ReadInt32LittleEndian(wave.AsSpan(40,4))!=wave.Length-44
   ||BinaryPrimitives.ReadInt32LittleEndian(wave.AsSpan(4,4))!=wave.Length-8||(wave.Length-44)%2!=0)
   throw new InvalidDataException("样本格式无效，请重新选择或录制。");
  // At 48,000 bytes per second, this allows 240,000 to 960,000 data bytes.
  var duration=(wave.Length-44)/48000.0;if(duration is<5 or>20)throw new InvalidDataException("请选择 5–20 秒的清晰语音片段。");
  double q=0;int peak=0,clipped=0;
  for(var i=44;i<wave.Length;i+=2)
  {
   var value=BinaryPrimitives.ReadInt16LittleEndian(wave.AsSpan(i,2));var magnitude=Math.Abs((int)value);
   q+=(double)value*value;peak=Math.Max(peak,magnitude);if(magnitude>=32700)clipped++;
  }
  var samples=(wave.Length-44)/2;
  // A sample is rejected when its loudest value is below 200 or its root mean square is below 80,
  // both on the 16-bit scale.
  if(peak<200||Math.Sqrt(q/samples)<80)throw new InvalidDataException("样本音量太小或接近静音，请重新录制。");
  // Samples at or above 32,700 in magnitude count as clipped; a 10 second sample has 240,000
  // samples, so more than 12,000 clipped ones fail.
  if(clipped>samples*0.05)throw new InvalidDataException("样本音量过大，已有明显失真，请降低输入音量。");
 }
}
