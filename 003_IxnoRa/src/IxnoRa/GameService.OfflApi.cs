using System.Text;

namespace IxnoRa;

// State of the API(O) console that PollOfflApi (GameService.Links.cs) fills from the forge log.
public sealed partial class GameService
{
    /// <summary>One forge request: its header line, body, response status and reply.</summary>
    private sealed class ApiBlock
    {
        public bool Skip;
        public string Raw = "", Method = "", Path = "", Body = "", Status = "", Sbytes = "", Resp = "";
    }

    private readonly List<string> _oapiLog = new(), _oapiRaw = new();
    private readonly List<ApiBlock> _apiPends = new();
    private string _oapiLastText = "";
    private DateTime _oapiLastAt;
    private bool _oapiLive;
    private long _oapiPos = -1;   // -1: not joined yet, the first poll starts at the log's end
    private int _pollOapiBusy;

    public List<string> OfflApiLog { get { lock (_gate) return _oapiLog.ToList(); } }
    public List<string> OfflApiRawLog { get { lock (_gate) return _oapiRaw.ToList(); } }

    /// <summary>The friendly API(O) lines, one per request, with their time.</summary>
    private static string OfflApiLogPath => Path.Combine(CwoPaths.RunForge, "offl-api.log");

    /// <summary>The block that detail lines belong to: none while a non-API request is shielded
    /// or before any request opened.</summary>
    private ApiBlock? CurrentBlock(ApiBlock cur, bool shield) => shield || cur.Raw.Length == 0 ? null : cur;

    /// <summary>Up to maxLines complete lines of path between the byte offsets from and to;
    /// consumed counts their bytes, so an unfinished last line is read on the next poll.</summary>
    private static List<string> ReadChunkLines(string path, long from, long to, int maxLines, out long consumed)
    {
        var lines = new List<string>();
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        fs.Seek(from, SeekOrigin.Begin);
        var buf = new byte[(int)Math.Min(to - from, 4 << 20)];
        int n = fs.ReadAtLeast(buf, buf.Length, throwOnEndOfStream: false);
        int start = 0;
        for (int i = 0; i < n && lines.Count < maxLines; i++)
        {
            if (buf[i] != '\n') continue;
            lines.Add(Encoding.UTF8.GetString(buf, start, i - start).TrimEnd('\r'));
            start = i + 1;
        }
        consumed = start;
        return lines;
    }
}
