/*
 * Writes optional OCR frame captures and reports, controlled by a local JSON opt-in file that is
 * re-read on every call. NextCapturePath returns a new PNG path only when the config is enabled,
 * points to a fully qualified directory, and stored frames stay under count and size limits.
 * WriteReportAsync then writes a .json and a .txt report next to that capture. Failures are logged
 * by exception type name and swallowed, so recognition is never interrupted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.ocr;

/// <summary>
/// Optional, local-only OCR diagnostics. It never runs unless the user creates its
/// explicit opt-in file, and deliberately bounds retained frames before each write.
/// </summary>
public sealed class OcrCaptureDiagnostics
{
    readonly string config;
    /// <summary>
    /// Logs the capacity message only once, until a path is granted again.
    /// </summary>
    bool limitReported;
    public OcrCaptureDiagnostics(string? configPath=null)=>
        config=configPath??EchoAppData.PathFor("ocr-debug.json");
    public bool BypassChatFormatFilter
    {
        // True only when the file parses with both Enabled and BypassChatFormatFilter set. A
        // missing or malformed file yields false.
        get{ try{return File.Exists(config) && JsonSerializer.Deserialize<Options>(File.ReadAllText(config),new JsonSerializerOptions(){PropertyNameCaseInsensitive=true}) is {Enabled:true,BypassChatFormatFilter:true};}catch{return false;}}
    }

    public string? NextCapturePath()
    {
        try
        {
            if(!File.Exists(config))return null;
            var options=JsonSerializer.Deserialize<Options>(File.ReadAllText(config),new JsonSerializerOptions(){PropertyNameCaseInsensitive=true});
            // The default empty directory is not fully qualified, so enabling alone never saves
            // anything.
            if(options?.Enabled is not true || !Path.IsPathFullyQualified(options.Directory))return null;
            string directory=Path.GetFullPath(options.Directory);Directory.CreateDirectory(directory);
            var stored=new DirectoryInfo(directory).GetFiles("frame-*.*");
            // The limits are clamped: for example, MaxMegabytes 10 becomes 20 MiB and MaxFrames 0
            // becomes 1.
            int maxFrames=Math.Clamp(options.MaxFrames,1,2000);long maxBytes=Math.Clamp(options.MaxMegabytes,20,1024)*1024*1024;
            // Only .png files count toward the frame limit, but every frame-* file counts toward
            // the size. A 16 MiB headroom applies, so with 128 MiB and 113 MiB stored, saving
            // stops.
            if(stored.Count(f=>f.Extension==".png")>=maxFrames || stored.Sum(f=>f.Length)+16*1024*1024>maxBytes)
            {
                if(!limitReported)DiagnosticLog.Info("chat-ocr-debug","截图诊断达到容量上限，停止保存；识别仍继续。");
                limitReported=true;return null;
            }
            limitReported=false;
            // The local timestamp keeps files in order, and the GUID prevents name collisions
            // within the same millisecond.
            return Path.Combine(directory,$"frame-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.png");
        }catch(Exception ex){
            DiagnosticLog.Warning("chat-ocr-debug","无法准备诊断文件："+ex.GetType().Name);return null;}
    }

    public async Task WriteReportAsync(WindowsChatOcr.Result result,string decision,string language,IReadOnlyList<ScreenChatMessage> submitted)
    {
        // Writes nothing unless the capture image actually exists.
        if(string.IsNullOrWhiteSpace(result.DebugCapturePath) || !File.Exists(result.DebugCapturePath))return;
        try
        {
            var record=new
            {
                CapturedAt=DateTimeOffset.Now,Language=language,Decision=decision,RawLines=result.Lines,
                RawLineDetails=result.Details,Skipped=result.Skipped,Error=result.Error,WorkerError=result.DebugError,
                RecognitionMs=result.RecognitionMs,Messages=submitted
            };
            var json=Path.ChangeExtension(result.DebugCapturePath,".json");
            await File.WriteAllTextAsync(json,JsonSerializer.Serialize(record,new JsonSerializerOptions{WriteIndented=true}));
            var text="处理结果："+decision+"\r\n识别语言："+language+"\r\nOCR错误："+result.Error+
                "\r\n\r\nOCR全部原始文字（包括未送翻译的文字）：\r\n"+string.Join("\r\n",result.Lines)+
                "\r\n\r\n本轮送去翻译的消息：\r\n"+(submitted.Count==0?"无":string.Join("\r\n",submitted.Select(m=>$"{m.Channel} · {m.Player}：{m.Text}")));
            // Written as UTF-8 with a byte order mark.
            await File.WriteAllTextAsync(Path.ChangeExtension(result.DebugCapturePath,".txt"),text,new UTF8Encoding(true));
        }
        catch(Exception ex){DiagnosticLog.Warning("chat-ocr-debug","无法写入诊断结果："+ex.GetType().Name);}
    }
    public sealed record Options(bool Enabled=false,string Directory="",int MaxFrames=500,long MaxMegabytes=128,bool BypassChatFormatFilter=false);
}
