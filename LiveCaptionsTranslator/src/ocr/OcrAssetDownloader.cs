/*
 * Downloads one OCR asset into a cache file. Each source URL resumes into its own partial file,
 * kept with a stored ETag, and the file is moved into place only after its size and SHA-256 match
 * the asset. Candidate sources are the asset's preferred URLs followed by its main URL. Every
 * source must pass a scheme check before any transfer starts. Each source gets up to two attempts
 * (one for loopback http) before the next is tried, and an exception is thrown once all sources
 * are used up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
namespace LiveCaptionsTranslator.ocr;

internal sealed class OcrAssetDownloader(HttpClient http, OcrDownloadOptions? options = null){
    HttpClient client=http;
    readonly OcrDownloadOptions settings=options??new();

    /// <summary>
    /// The partial file name joins the cache path, the first 16 hex characters of the URL's
    /// SHA-256, and ".partial", so bytes from one mirror are never appended to another mirror's
    /// file.
    /// </summary>
    internal static string PartialPath(string cache,string url)=>cache+"."+Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(url)))[..16]+".partial";
    /// <summary>
    /// Preferred URLs come first and the main URL last. Ordinal Distinct keeps the first occurrence
    /// of each URL.
    /// </summary>
    internal static IEnumerable<string> Sources(OcrComponentAsset asset)=>(asset.PreferredUrls??Array.Empty<string>()).Append(asset.Url).Distinct(StringComparer.Ordinal);
    /// <summary>
    /// Returns the longest existing partial among all sources that does not exceed the expected
    /// size, or 0 when there is none.
    /// </summary>
    internal static long SavedBytes(string cache,OcrComponentAsset asset)=>Sources(asset).Select(url=>PartialPath(cache,url)).Where(File.Exists)
        .Select(path=>new FileInfo(path).Length).Where(length=>length<=asset.Bytes).DefaultIfEmpty(0).Max();

    public async Task DownloadAsync(OcrComponentAsset asset,string cache,IProgress<GpuOcrProgress>? progress,CancellationToken token){
        void Report(string stage,long bytes,bool preparing=false)=>progress?.Report(new(stage,bytes,asset.Bytes,preparing,0d));
        var sources=Sources(asset).Select(url=>new Uri(url,UriKind.Absolute)).ToArray();
        // Because && binds tighter than ||, a URL is rejected when it is non-https (except http to
        // loopback), has user info, or has a fragment. One bad source fails the whole call.
        if(sources.Any(uri=>uri.Scheme!="https" && !(uri.IsLoopback && uri.Scheme=="http") || uri.UserInfo.Length!=0 || uri.Fragment.Length!=0))
            throw new InvalidOperationException("资源没有安全下载地址");
        Directory.CreateDirectory(Path.GetDirectoryName(cache)!);for(int source=0;source<sources.Length;source++){
        // resumeUri can be replaced by a redirect target, so later retries and the partial file
        // name use the final URL. The failure count resets for each source.
        var resumeUri=sources[source];int failures=0;
        while(true){if(token.IsCancellationRequested)throw new OperationCanceledException(token);
            var partial=PartialPath(cache,resumeUri.AbsoluteUri);var validator=partial+".validator";
            long SavedLength()=>File.Exists(partial)?new FileInfo(partial).Length:0;
            void DeletePartial(){File.Delete(partial);File.Delete(validator);}
            void Complete(){token.ThrowIfCancellationRequested();File.Move(partial,cache,true);File.Delete(validator);}
            long saved=SavedLength();
            // A partial longer than the asset cannot be a valid prefix, so it is discarded and the
            // download starts over.
            if(saved>asset.Bytes){DeletePartial();saved=0;}
            try{
                {using var request=new HttpRequestMessage(HttpMethod.Get,resumeUri);
                if(saved>0)request.Headers.Range=new RangeHeaderValue(saved,null);EntityTagHeaderValue? validatorTag=null;
                if(saved==0)File.Delete(validator);else if(File.Exists(validator)){
                    var text=await File.ReadAllTextAsync(validator,token);
                    if(text.StartsWith(resumeUri.GetLeftPart(UriPartial.Authority),StringComparison.Ordinal)){validatorTag=EntityTagHeaderValue.Parse(text[(resumeUri.GetLeftPart(UriPartial.Authority).Length+1)..]);
                        request.Headers.IfRange=new RangeConditionHeaderValue(validatorTag);
                    }else File.Delete(validator);
                }
                using var body=CancellationTokenSource.CreateLinkedTokenSource(token);
                var send=client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,body.Token);
                // Gives the server 60 seconds to return headers. A timeout cancels the request and
                // is reported as a slow source.
                if(await Task.WhenAny(send,Task.Delay(TimeSpan.FromSeconds(60),body.Token))!=send){body.Cancel();throw new SlowSourceException();}
                using var response=await send;
                if(response.RequestMessage?.RequestUri is {} final)resumeUri=final;
                // A 416 on a resume discards the partial and loops at once without counting a
                // failure.
                if(saved>0 && response.StatusCode==System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
                    {DeletePartial();continue;}
                response.EnsureSuccessStatusCode();
                // Compressed bodies are refused because their byte offsets would not line up with
                // the saved prefix.
                if(response.Content.Headers.ContentEncoding.Any(value=>!value.Equals("identity",StringComparison.OrdinalIgnoreCase)))
                    throw new HttpRequestException("镜像返回了压缩内容，无法续传",null,response.StatusCode);
                ContentRangeHeaderValue? content=response.Content.Headers.ContentRange;
                // A resume needs a 206 whose range starts exactly at the saved length and ends
                // before the total length. A full 200 response from If-Range also fails here.
                if(saved>0 && (response.StatusCode!=System.Net.HttpStatusCode.PartialContent
                    || content?.From!=saved || content.To>=content.Length))
                    {DeletePartial();throw new HttpRequestException("镜像拒绝合法断点续传分片",null,response.StatusCode);}
                var etag=response.Headers.ETag;
                // The response ETag must match the stored tag ordinally. If no tag was stored,
                // resuming always fails.
                if(saved>0 && (etag?.Tag is null || !etag.Tag.Equals(validatorTag?.Tag,StringComparison.Ordinal)))
                    throw new HttpRequestException("镜像未提供稳定版本校验器",null,response.StatusCode);
                if(saved==0 && etag is not null)await File.WriteAllTextAsync(validator,resumeUri.GetLeftPart(UriPartial.Authority)+"|"+etag,token);
                var speedWatch=Stopwatch.StartNew();var speedSaved=saved;saved=RangeBodyCompleter.NormalizedCachedPrefixLength(saved,response.StatusCode,content);
                // Speed is reported in MiB/s only after 5 seconds have passed, and as -1 before
                // that. For example, 50 MiB received in 10 s reports 5.
                var report=new Action(()=>progress?.Report(new(RuntimeDiagnostics.IsSilent?"文件校验":"补齐缺失分片",saved,asset.Bytes,!RuntimeDiagnostics.IsSilent && saved>=asset.Bytes,!RuntimeDiagnostics.IsSilent && speedWatch.Elapsed.TotalSeconds>=5?(saved-speedSaved)/speedWatch.Elapsed.TotalSeconds/1048576d:-1)));
                // Append continues the resumed prefix, while Create truncates any old file for a
                // fresh download.
                await using var destination=new FileStream(partial,saved>0?FileMode.Append:FileMode.Create,FileAccess.Write,FileShare.None);
                await using var input=await response.Content.ReadAsStreamAsync(body.Token);byte[] bytes=new byte[1_048_576];
                await RangeBodyCompleter.CompleteAsync(bytes,async() =>
                    await input.ReadAsync(bytes,body.Token),
                    async(buffer,count) =>
                    await destination.WriteAsync(buffer,0,count,body.Token),
                    report,()=>progress?.Report(new(RuntimeDiagnostics.IsSilent?"文件校验":"补齐缺失分片",saved,asset.Bytes,true,-1)),
                    async()=>
                    await destination.FlushAsync(token),
                    ()=>saved,value=>saved=value,
                    TimeSpan.FromSeconds(60),5);
                }
                string? hash=null;
                // The file is hashed only when its length is exactly right. Convert.ToHexString
                // produces uppercase hex, so Sha256 must be uppercase to match.
                if(File.Exists(partial) && new FileInfo(partial).Length==asset.Bytes){
                    await using var check=File.OpenRead(partial);hash=Convert.ToHexString(await SHA256.HashDataAsync(check,token));}
                if(hash is not null && hash==asset.Sha256){Complete();return;}
                DeletePartial();
                throw new HttpRequestException("资源校验未通过");}
            catch(OperationCanceledException) when(!token.IsCancellationRequested){Report("下载超时",saved);}
            catch(SlowSourceException){Report("连接过慢，换源中",saved);}
            catch(Exception) when(saved!=0){Report("传输中断，换源继续",saved);}
            catch(Exception){Report("断点下载失败",saved);}
            // Each https source gets two attempts. A loopback http source moves on after one
            // failure.
            if(++failures>=2 || sources[source].Scheme!="https"){break;}
            // The backoff is 2^(failures-1) seconds, so 1 second after the first failure.
            Report("下载中断，重试",saved);await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2,failures-1)),token);
        }}throw new HttpRequestException("OCR 资源下载、校验、续传或换源全部失败");
    }
    /// <summary>
    /// Marks a header timeout so it is handled separately from general I/O failures.
    /// </summary>
    sealed class SlowSourceException : IOException{}
}
