/*
 * Feeds 16 kHz, 16-bit mono PCM chunks from a channel into a Windows Chinese dictation engine and
 * reports the transcript through a callback after each result. One task copies channel chunks into
 * a PcmStream while the engine reads that stream on another task. A linked token ties the two
 * together, so the engine ending, the caller cancelling, or a failure stops both sides.
 */
using System.Speech.AudioFormat;
using System.Speech.Recognition;
namespace WelneZo;

public sealed class LocalRecognizer : IRecognizer
{
    /// <summary>
    /// Matching is case-insensitive, so cultures such as zh-CN and zh-TW both qualify.
    /// </summary>
    public static string[] InstalledChinese() =>
        SpeechRecognitionEngine.InstalledRecognizers()
        .Where(r=>r.Culture.Name.StartsWith("zh",StringComparison.OrdinalIgnoreCase))
        .Select(r=>r.Name).ToArray();
    public async Task RunAsync(System.Threading.Channels.ChannelReader<byte[]> audio, Action<string> text, CancellationToken cancellation)
    {
     // Exact zh-CN wins; otherwise the first culture whose name starts with "zh" (checked
     // case-sensitively here).
     var info=SpeechRecognitionEngine.InstalledRecognizers().FirstOrDefault(r=>r.Culture.Name=="zh-CN")??SpeechRecognitionEngine.InstalledRecognizers().FirstOrDefault(r=>r.Culture.Name.StartsWith("zh"));
     if(info is null) throw new InvalidOperationException("未安装 Windows 中文语音识别组件，请切换云端识别或安装中文语音功能。");
     using var stream=new PcmStream();var linked=CancellationTokenSource.CreateLinkedTokenSource(cancellation);
     try{var buffer=new TranscriptBuffer();long sentence=0;
      // A hypothesis writes into the current sentence index, while a final result writes that
      // index and then advances it, so later hypotheses target a new sentence. On cancellation the
      // stream is completed so a blocked Read returns.
      var engineTask=Task.Run(async()=>{using var engine=new SpeechRecognitionEngine(info);var complete=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);engine.LoadGrammar(new DictationGrammar());engine.SpeechHypothesized+=(_,e)=>{buffer.Sentence(sentence,e.Result.Text);text(buffer.Text);};engine.SpeechRecognized+=(_,e)=>{buffer.Sentence(sentence++,e.Result.Text);text(buffer.Text);};engine.RecognizeCompleted+=(_,e)=>{if(e.Error!=null)complete.TrySetException(e.Error);else complete.TrySetResult();};engine.SetInputToAudioStream(stream,new SpeechAudioFormatInfo(16000,AudioBitsPerSample.Sixteen,AudioChannel.Mono));using var registration=linked.Token.Register(()=>{stream.Complete();try{engine.RecognizeAsyncCancel();}catch{}});engine.RecognizeAsync(RecognizeMode.Multiple);await complete.Task.WaitAsync(linked.Token).ConfigureAwait(false);},cancellation);
      var feed=Task.Run(async()=>{try{await foreach(var chunk in audio.ReadAllAsync(linked.Token))stream.Feed(chunk);}finally{stream.Complete();}},cancellation);
      // Whichever way the engine task ends, the feeder stops reading the channel.
      _=engineTask.ContinueWith(_=>linked.Cancel(),CancellationToken.None,TaskContinuationOptions.ExecuteSynchronously,TaskScheduler.Default);
      // After the channel drains, the engine gets eight seconds to finish. On any error or timeout
      // it gets two more, and an engine fault is rethrown ahead of the original exception.
      try{await feed;await engineTask.WaitAsync(TimeSpan.FromSeconds(8),cancellation);}
      catch{linked.Cancel();stream.Complete();try{await engineTask.WaitAsync(TimeSpan.FromSeconds(2));}catch{} if(engineTask.IsFaulted)await engineTask;throw;}
     }finally{linked.Dispose();}
    }
}
internal sealed class PcmStream : Stream
{
    readonly System.Collections.Concurrent.BlockingCollection<byte[]> chunks=new();
    byte[] current=[];int offset;long position;
    /// <summary>
    /// Add after CompleteAdding or disposal throws InvalidOperationException or a subclass, so late
    /// chunks are dropped.
    /// </summary>
    public void Feed(byte[] data){try{chunks.Add(data);}catch(InvalidOperationException){}}
    public void Complete(){try{chunks.CompleteAdding();}catch(ObjectDisposedException){}}
    /// <summary>
    /// Blocks until count bytes are copied or no chunk remains. For example, with chunks of 3 and 5
    /// bytes and count 6, it returns 6 and leaves offset 3 in the second chunk.
    /// </summary>
    public override int Read(byte[] buffer,int start,int count){if(count==0)return 0;int read=0;while(read<count){if(offset==current.Length){try{if(!chunks.TryTake(out var next,Timeout.Infinite))break;current=next;}catch(ObjectDisposedException){break;}offset=0;}int n=Math.Min(count-read,current.Length-offset);Array.Copy(current,offset,buffer,start+read,n);offset+=n;read+=n;}position+=read;return read;}
    public override bool CanRead=>true;public override bool CanSeek=>false;public override bool CanWrite=>false;public override long Length=>long.MaxValue;
    public override long Position{get=>position;set{if(value!=position)throw new NotSupportedException();}}
    /// <summary>
    /// Only seeks that stay at the current position succeed.
    /// </summary>
    public override void Flush(){}public override long Seek(long o,SeekOrigin s)=>(s==SeekOrigin.Current&&o==0)||(s==SeekOrigin.Begin&&o==position)?position:throw new NotSupportedException();
    public override void SetLength(long v)=>throw new NotSupportedException();public override void Write(byte[] b,int o,int c)=>throw new NotSupportedException();
    protected override void Dispose(bool disposing){if(disposing){Complete();chunks.Dispose();}base.Dispose(disposing);}
}
