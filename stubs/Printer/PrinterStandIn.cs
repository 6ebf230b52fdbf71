// Stand-in for a TSC (TSPL) or Godex (EZPL) label printer, a device that isn't here. The label
// program's printing is tried against it (Program.cs) and the tests use it.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Printers.StandIn;

/// <summary>
/// A TSC (TSPL) or Godex (EZPL) printer on the given or its own loopback address, port 9100 (the
/// port the program uses). It takes parallel connections, counts labels into a buffer that drains
/// one label per tick unless paper is out or the printer is paused, clears the buffer, answers the
/// status queries, keeps font and graphic files and the last full-page bitmap, and records the
/// other command lines. Received is told each command line, with a binary payload as its length.
/// </summary>
public sealed class PrinterStandIn : IDisposable
{
    static int nextAddress;
    readonly TcpListener listener;
    readonly bool tsc;
    readonly object gate = new();
    readonly List<TcpClient> clients = new();
    readonly Timer drain;
    int inBuffer, printed, copies = 1;
    readonly List<string> lines = new();
    readonly Dictionary<string, byte[]> files = new();

    public string IP { get; }
    public volatile bool PaperOut, Paused;
    /// <summary>Last bitmap: TSC BITMAP payload, or the Godex ~G rows joined.</summary>
    public byte[] Bitmap = Array.Empty<byte>();
    public int BitmapWidthBytes, BitmapHeight;
    public Action<string>? Received;

    public PrinterStandIn(bool tsc, int drainMs = 30, string? address = null)
    {
        this.tsc = tsc;
        for (int attempt = 0; ; attempt++)
        {
            int n = Interlocked.Increment(ref nextAddress);
            string ip = address ?? $"127.91.{Environment.ProcessId % 250}.{n % 250 + 1}";
            var l = new TcpListener(IPAddress.Parse(ip), 9100);
            try { l.Start(); listener = l; IP = ip; break; }
            catch (SocketException) when (attempt < 20) { }
        }
        new Thread(Accept) { IsBackground = true }.Start();
        drain = new Timer(_ =>
        {
            lock (gate)
                if (inBuffer > 0 && !PaperOut && !Paused) { inBuffer--; printed++; }
        }, null, drainMs, drainMs);
    }

    public int InBuffer { get { lock (gate) return inBuffer; } }
    public int Printed { get { lock (gate) return printed; } }
    public List<string> Lines { get { lock (gate) return lines.ToList(); } }
    public Dictionary<string, byte[]> Files { get { lock (gate) return new(files); } }

    public void Dispose()
    {
        listener.Stop();
        drain.Dispose();
        lock (gate) foreach (var c in clients) c.Close();
    }

    void Accept()
    {
        while (true)
        {
            TcpClient c;
            try { c = listener.AcceptTcpClient(); } catch { return; }
            lock (gate) clients.Add(c);
            new Thread(() => Serve(c)) { IsBackground = true }.Start();
        }
    }

    void Serve(TcpClient c)
    {
        try
        {
            var net = c.GetStream();
            var input = new BufferedStream(net);
            bool graphic = false;
            while (true)
            {
                int b = input.ReadByte();
                if (b < 0) return;
                if (b == 0x1B)
                {
                    char prefix = (char)input.ReadByte(), command = (char)input.ReadByte();
                    Received?.Invoke($"<ESC>{prefix}{command}");
                    // Escape gets only the command character and not the prefix, so any
                    // two-character escape ending in '.' clears the buffer and any ending in '?'
                    // returns the status byte.
                    Escape(command, net);
                    continue;
                }
                if (graphic && b == 'G')
                {
                    int wb = input.ReadByte();
                    var row = Read(input, wb);
                    Read(input, 2);
                    Received?.Invoke($"G <{wb} bytes>");
                    lock (gate) { Bitmap = Bitmap.Concat(row).ToArray(); BitmapWidthBytes = wb; BitmapHeight++; }
                    continue;
                }
                graphic = false;
                var line = new List<byte> { (byte)b };
                bool payload = false;
                while (b != '\n' && !(payload = Payload(line, input))) line.Add((byte)(b = Read(input, 1)[0]));
                if (payload) continue;
                string text = Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r', '\n');
                Received?.Invoke(text);
                if (text == "~G") { lock (gate) { Bitmap = Array.Empty<byte>(); BitmapHeight = 0; } graphic = true; }
                else Command(text, input, net);
            }
        }
        catch (Exception) { } // the client left, or the stand-in was disposed
    }

    static byte[] Read(Stream input, int count)
    {
        var data = new byte[count];
        input.ReadExactly(data);
        return data;
    }

    /// <summary>Reads the binary payload a header announces (TSC BITMAP and DOWNLOAD, Godex Q); true when it did.</summary>
    bool Payload(List<byte> line, Stream input)
    {
        string text = Encoding.ASCII.GetString(line.ToArray());
        string[] parts = text.Split(',');
        if (tsc && text.StartsWith("BITMAP ") && parts.Length == 6)
        {
            int wb = int.Parse(parts[2]), h = int.Parse(parts[3]);
            var data = Read(input, wb * h);
            lock (gate) { Bitmap = data; BitmapWidthBytes = wb; BitmapHeight = h; lines.Add(text); }
            Received?.Invoke($"{text} <{data.Length} bytes>");
            return true;
        }
        if (tsc && text.StartsWith("DOWNLOAD F,") && parts.Length == 4)
        {
            var data = Read(input, int.Parse(parts[2]));
            lock (gate) files[parts[1].Trim('"')] = data;
            Received?.Invoke($"{text} <{data.Length} bytes>");
            return true;
        }
        if (!tsc && text.Length > 1 && text[0] == 'Q' && char.IsDigit(text[1]) && text.EndsWith('\r'))
        {
            var data = Read(input, int.Parse(parts[2]) * int.Parse(parts[3].TrimEnd('\r')));
            lock (gate) lines.Add(text.TrimEnd('\r'));
            Received?.Invoke($"{text.TrimEnd('\r')} <{data.Length} bytes>");
            return true;
        }
        return false;
    }

    void Escape(char command, NetworkStream net)
    {
        if (command == '.') Clear();
        if (command == '?') net.Write(new[] { (byte)((PaperOut ? 0x04 : 0) | (Paused ? 0x10 : 0)) });
    }

    void Clear()
    {
        lock (gate) { inBuffer = 0; lines.Add("<clear>"); }
    }

    void Reply(NetworkStream net, string text) => net.Write(Encoding.ASCII.GetBytes(text));

    void Command(string text, Stream input, NetworkStream net)
    {
        if (text == "") return;
        string[] parts = text.Split(',');
        if (tsc)
        {
            if (text == "~HS")
            {
                int labels = InBuffer;
                string first = $"\x02000,{(PaperOut ? 1 : 0)},{(Paused ? 1 : 0)},0000,{labels:000},0,0,0,000,0,0,0\x03\r\n";
                Reply(net, first + "\x02000000\x03\r\n\x02000000\x03\r\n");
            }
            else if (text == "~!F") Reply(net, string.Join("\r", Files.Keys) + "\x1A");
            else if (text.StartsWith("KILL F,")) lock (gate) files.Remove(parts[1].Trim('"'));
            else if (text.StartsWith("PRINT ")) lock (gate) { inBuffer += int.Parse(text[6..]); lines.Add(text); }
            else lock (gate) lines.Add(text);
            return;
        }
        int status = PaperOut ? 1 : Paused ? 20 : InBuffer > 0 ? 50 : 0;
        if (text == "~S,BUFCLR") Clear();
        else if (text == "~S,CHECK") Reply(net, $"{(PaperOut ? 1 : Paused ? 4 : 0):00}\r\n");
        else if (text == "~S,LABEL") Reply(net, $"{InBuffer:00000}\r\n");
        else if (text == "~S,STATUS") Reply(net, $"{status:00},00000\r\n");
        else if (text == "~MDIRF") Reply(net, string.Concat(Files.Keys.Select(k => k + "\r\n")));
        else if (text.StartsWith("~MDELF,")) lock (gate) foreach (var k in files.Keys.Where(k => k[0] == parts[1][0]).ToList()) files.Remove(k);
        else if (text.StartsWith("~T,") || text.StartsWith("~EB,"))
        {
            var data = Read(input, int.Parse(parts[2]));
            lock (gate) files[text[1] == 'T' ? $"{parts[1]}:{parts[3]}.TTF" : parts[1]] = data;
            Received?.Invoke($"<{data.Length} bytes>");
        }
        else if (text.StartsWith("^P")) lock (gate) { copies = int.Parse(text[2..]); lines.Add(text); }
        else if (text == "E") lock (gate) { inBuffer += copies; lines.Add(text); }
        else lock (gate) lines.Add(text);
    }
}
