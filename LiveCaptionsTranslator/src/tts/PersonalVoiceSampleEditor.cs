/*
 * Cuts and previews personal-voice samples, which are 24 kHz mono 16-bit wave data after a 44-byte
 * header, so each second is 48,000 data bytes. SelectRecorded validates the recording, copies a
 * 5–20 second slice under a rebuilt header, and validates the result again. RecordedPeaks and
 * FilePeaks each reduce a recording or an audio file to 100 peak levels between 0 and 1.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using NAudio.Wave;
namespace LiveCaptionsTranslator.tts;
internal static class PersonalVoiceSampleEditor
{
 internal static byte[] SelectRecorded(byte[] original,double start,double end)
 {
  PersonalVoiceWave.Validate(original);var duration=(original.Length-44)/48000.0;
  if(!double.IsFinite(start)||!double.IsFinite(end)||start<0||end>duration+0.001||end-start<5||end-start>20)throw new InvalidDataException("请选择有效的 5–20 秒片段。");
  // Byte offsets are rounded down to even so the slice starts and ends on a 16-bit sample
  // boundary; for example, a start of 2.5 s gives offset 120,000 and a 7.3 s span gives 350,400
  // bytes.
  var offset=(int)(start*48000)&~1;var count=(int)((end-start)*48000)&~1;var result=new byte[44+count];var source=original.AsSpan();
  source[..44].CopyTo(result);source.Slice(44+offset,count).CopyTo(result.AsSpan(44));
  // Offset 4 holds the RIFF size (total length minus 8) and offset 40 holds the data size; both
  // must match the new length or Validate rejects the slice.
  BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(4),result.Length-8);BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(40),count);PersonalVoiceWave.Validate(result);return result;
 }
 internal static float[] RecordedPeaks(byte[] wave)
 {
  var result=new float[100];var samples=(wave.Length-44)/2;
  for(var i=0;i<samples;i++)
  {
   // Sample i goes to bucket i*100/samples, so 240,000 samples give 2,400 samples per bucket; the
   // Min keeps the last index at 99.
   var x=Math.Min(99,i*100/samples);
   result[x]=Math.Max(result[x],Math.Abs(BinaryPrimitives.ReadInt16LittleEndian(wave.AsSpan(44+i*2)))/32768f);
  }
  return result;
 }
 internal static float[] FilePeaks(string path)
 {
  PersonalVoiceAudioInput.Inspect(path);using var reader=new AudioFileReader(path);var result=new float[100];
  var total=reader.TotalTime.TotalSeconds*reader.WaveFormat.SampleRate;var buffer=new float[2400];long frame=0;int read;
  while((read=reader.Read(buffer,0,buffer.Length))>0)
   for(var i=0;i<read;i+=reader.WaveFormat.Channels,frame++)result[Math.Min(99,(int)(frame*100/total))]=Math.Max(result[Math.Min(99,(int)(frame*100/total))],Math.Abs(buffer[i]));
  return result;
 }
}
