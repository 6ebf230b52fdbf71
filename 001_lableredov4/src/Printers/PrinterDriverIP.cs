using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Common;
using lable_redo_v4;

namespace Printers
{
    /// <summary>
    /// Service link to a TSC or Godex printer on TCP port 9100: status, buffer clearing and the
    /// printer's TTF fonts. Every public call opens the connection, does its exchange and closes
    /// it again, so the printer stays free for PrinterClientIP; only GodexDownloadFont with
    /// isClosePort false leaves it open for the next font of a batch.
    /// </summary>
    public class PrinterDriverIP
    {
        const int PrinterPort = 9100;
        const int ConnectTimeout = 3000;
        // Font files are large, so they are written in blocks, each with its own write timeout.
        const int WriteBlock = 16384;
        const int AnswerTimeout = 1500;
        const int AnswerIdle = 300;

        TcpClient printerClient;
        NetworkStream stream;

        string IPName = "";

        PrinterSelect printerSelect = PrinterSelect.None;
        PrinterModels printerModel = PrinterModels.UNDEFINED;

        public PrinterDriverIP(PrinterClass printer) : this(printer.IP, printer.Model)
        {
        }

        public PrinterDriverIP(string ip, string model)
        {
            // Same model rule as PrinterClass.GetPrinterModel: TSC first, ARNI uses TSC commands.
            printerModel = PrinterModelCatalog.Get(model).CodeGenerationModel;

            if (IPAddress.TryParse(ip, out IPAddress _))
            {
                IPName = ip;
                printerSelect = PrinterSelect.IP;
            }
        }

        /// <summary>
        /// Asks the printer for its state. TSC answers &lt;ESC&gt;!? with one status byte, Godex
        /// answers ~S,CHECK with a two-digit code; ans[0] holds that value and 0 means ready. ans
        /// stays null when the printer does not answer.
        /// </summary>
        public bool driver_status(out byte[]? ans)
        {
            ans = null;
            try
            {
                switch (printerModel)
                {
                    case PrinterModels.TSC:
                        ans = query(new byte[] { 0x1B, 0x21, 0x3F, 0x0D, 0x0A }, a => a.Count >= 1);
                        if (ans == null || ans.Length == 0)
                        {
                            ans = null;
                            return false;
                        }
                        return ans[0] == 0;

                    case PrinterModels.GODEX:
                        byte[]? reply = query(Encoding.ASCII.GetBytes("~S,CHECK\r\n"), a => a.Contains((byte)'\n'));
                        if (reply == null || reply.Length == 0)
                            return false;
                        string code = Encoding.ASCII.GetString(reply).Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
                        if (byte.TryParse(code.Trim(), out byte status))
                        {
                            ans = new byte[] { status };
                            return status == 0;
                        }
                        ans = reply;
                        return false;

                    default:
                        return false;
                }
            }
            finally
            {
                closeport();
            }
        }

        /// <summary>
        /// Drops the labels waiting in the printer: &lt;ESC&gt;!. for TSC, ~S,BUFCLR for Godex.
        /// </summary>
        public bool ClearPrinter()
        {
            try
            {
                switch (printerModel)
                {
                    case PrinterModels.TSC:
                        return send(new byte[] { 0x1B, 0x21, 0x2E, 0x0D, 0x0A });
                    case PrinterModels.GODEX:
                        return send(Encoding.ASCII.GetBytes("~S,BUFCLR\r\n"));
                    default:
                        return false;
                }
            }
            finally
            {
                closeport();
            }
        }

        /// <summary>
        /// Stores one file (a font, or an image field's graphic) in the TSC flash under the given name.
        /// </summary>
        public bool TscDownloadBmp(byte[] data, string name)
        {
            if (data == null || string.IsNullOrWhiteSpace(name)) return false;
            try
            {
                return send(TscDownloadCommand(data, name));
            }
            finally
            {
                closeport();
            }
        }

        /// <summary>
        /// Stores every font in the TSC flash under its TscName. Stops at the first font that
        /// cannot be sent.
        /// </summary>
        public bool TscDownloadTTF(List<GFonts> fonts)
        {
            if (fonts == null || fonts.Count == 0) return false;
            try
            {
                foreach (var font in fonts)
                {
                    if (font.fontData == null || string.IsNullOrWhiteSpace(font.TscName)) return false;
                    if (!send(TscDownloadCommand(font.fontData, font.TscName))) return false;
                }
                return true;
            }
            finally
            {
                closeport();
            }
        }

        /// <summary>
        /// Files in the TSC memory (~!F): names separated by CR and ended by 0x1A. Null when the
        /// printer does not answer.
        /// </summary>
        public List<string>? getFileListTsc()
        {
            try
            {
                return readFileListTsc();
            }
            finally
            {
                closeport();
            }
        }

        /// <summary>
        /// Deletes one file from the TSC flash (KILL F,"name"). An empty name deletes every TTF
        /// file the printer lists.
        /// </summary>
        public bool deleteTtfTsc(string name)
        {
            try
            {
                List<string> names;
                if (string.IsNullOrWhiteSpace(name))
                {
                    var files = readFileListTsc();
                    if (files == null) return false;
                    names = files.Where(f => f.ToUpper().EndsWith(".TTF")).ToList();
                }
                else
                {
                    names = new List<string> { name.Trim() };
                }
                foreach (var file in names)
                {
                    if (!send(Encoding.ASCII.GetBytes($"KILL F,\"{file}\"\r\n"))) return false;
                }
                return true;
            }
            finally
            {
                closeport();
            }
        }

        /// <summary>
        /// Stores one TTF font in a Godex slot (~T,slot,size,name followed by the font bytes).
        /// With isClosePort false the connection stays open for the next font.
        /// </summary>
        public bool GodexDownloadFont(byte[] data, char slot, string fontName, bool isClosePort)
        {
            bool result = data != null && send(GodexDownloadCommand(data, slot, fontName));
            if (isClosePort || !result) closeport();
            return result;
        }

        /// <summary>
        /// Stores every font in the slot named by the first letter of its GodexName. Stops at the
        /// first font that cannot be sent.
        /// </summary>
        public bool GodexDownloadTTF(List<GFonts> fonts)
        {
            if (fonts == null || fonts.Count == 0) return false;
            try
            {
                foreach (var font in fonts)
                {
                    if (string.IsNullOrWhiteSpace(font.GodexName)) return false;
                    char slot = char.ToUpperInvariant(font.GodexName.Trim()[0]);
                    if (!GodexDownloadFont(font.fontData, slot, font.FontName, false)) return false;
                }
                return true;
            }
            finally
            {
                closeport();
            }
        }

        /// <summary>
        /// Stores one BMP graphic in the Godex memory under the given name (~EB,name,size followed
        /// by the file).
        /// </summary>
        public bool GodexDownloadBmp(byte[] data, string name)
        {
            if (data == null || string.IsNullOrWhiteSpace(name)) return false;
            try
            {
                return send(GodexGraphicCommand(data, name));
            }
            finally
            {
                closeport();
            }
        }

        /// <summary>
        /// Fonts in the Godex memory (~MDIRF), one entry a line such as "M:ARIAL.TTF". Null when
        /// the printer does not answer.
        /// </summary>
        public List<string>? getFontListGodex()
        {
            try
            {
                return readFontListGodex();
            }
            finally
            {
                closeport();
            }
        }

        /// <summary>
        /// Deletes the font in one Godex slot (~MDELF,slot); the slot is the first letter of name.
        /// An empty name deletes every TTF font the printer lists.
        /// </summary>
        public bool deleteTtfGodex(string name)
        {
            try
            {
                List<char> slots;
                if (string.IsNullOrWhiteSpace(name))
                {
                    var fonts = readFontListGodex();
                    if (fonts == null) return false;
                    slots = fonts.Select(f => f.Trim().ToUpper())
                                 .Where(f => f.Length > 1 && f[1] == ':' && f.Contains("TTF"))
                                 .Select(f => f[0])
                                 .Distinct()
                                 .ToList();
                }
                else
                {
                    slots = new List<char> { char.ToUpperInvariant(name.Trim()[0]) };
                }
                foreach (var slot in slots)
                {
                    if (!send(Encoding.ASCII.GetBytes($"~MDELF,{slot}\r\n"))) return false;
                }
                return true;
            }
            finally
            {
                closeport();
            }
        }

        /// <summary>
        /// Writes the same bytes TscDownloadBmp sends into a file, to be sent to the printer later.
        /// </summary>
        public static bool TscDownloadbmp(byte[] data, string name, string filePath) =>
            !string.IsNullOrWhiteSpace(name) && WriteCommandFile(data, () => TscDownloadCommand(data, name), filePath, "TscDownloadbmp");

        /// <summary>
        /// Writes the same bytes the instance GodexDownloadFont sends into a file.
        /// </summary>
        public static bool GodexDownloadFont(byte[] data, char slot, string fontName, string filePath) =>
            WriteCommandFile(data, () => GodexDownloadCommand(data, slot, fontName), filePath, "GodexDownloadFont");

        /// <summary>
        /// Writes the same bytes the instance GodexDownloadBmp sends into a file.
        /// </summary>
        public static bool GodexDownloadBmp(byte[] data, string name, string filePath) =>
            !string.IsNullOrWhiteSpace(name) && WriteCommandFile(data, () => GodexGraphicCommand(data, name), filePath, "GodexDownloadBmp");

        static bool WriteCommandFile(byte[] data, Func<byte[]> command, string filePath, string caller)
        {
            try
            {
                if (data == null) return false;
                File.WriteAllBytes(filePath, command());
                return true;
            }
            catch (Exception ex)
            {
                Common.Logging.LogCatch(ex, $"{caller}: {filePath}");
                return false;
            }
        }

        public void closeport()
        {
            try
            {
                if (stream != null) stream.Close();
                if (printerClient != null) printerClient.Close();
            }
            catch (Exception ex)
            {
                Common.Logging.LogCatch(ex, $"PrinterDriverIP.closeport: {IPName}");
            }
            stream = null;
            printerClient = null;
        }

        static byte[] TscDownloadCommand(byte[] data, string name) =>
            DownloadCommand($"DOWNLOAD F,\"{name.Trim()}\",{data.Length},", data);

        static byte[] GodexDownloadCommand(byte[] data, char slot, string fontName) =>
            DownloadCommand($"~T,{char.ToUpperInvariant(slot)},{data.Length},{fontName.Trim()}\r\n", data);

        static byte[] GodexGraphicCommand(byte[] data, string name) =>
            DownloadCommand($"~EB,{name.Trim()},{data.Length}\r\n", data);

        static byte[] DownloadCommand(string header, byte[] data)
        {
            var command = new List<byte>(data.Length + 64);
            command.AddRange(Encoding.ASCII.GetBytes(header));
            command.AddRange(data);
            command.AddRange(CRLF_byte);
            return command.ToArray();
        }

        List<string>? readFileListTsc()
        {
            byte[]? reply = query(Encoding.ASCII.GetBytes("~!F\r\n"), a => a.Contains(0x1A));
            if (reply == null || reply.Length == 0) return null;
            return splitNames(reply);
        }

        List<string>? readFontListGodex()
        {
            byte[]? reply = query(Encoding.ASCII.GetBytes("~MDIRF\r\n"), a => false);
            if (reply == null || reply.Length == 0) return null;
            return splitNames(reply);
        }

        static List<string> splitNames(byte[] reply)
        {
            return Encoding.ASCII.GetString(reply)
                .Split(new char[] { '\r', '\n', '\x1A', '\0' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s != "")
                .ToList();
        }

        /// <summary>
        /// Connects once per call chain. The connect wait is bounded, so an address nobody answers
        /// on fails after ConnectTimeout instead of the system timeout.
        /// </summary>
        bool openport()
        {
            if (printerSelect == PrinterSelect.None) return false;
            if (printerClient != null && stream != null && printerClient.Connected) return true;

            try
            {
                closeport();
                printerClient = new TcpClient();
                printerClient.SendTimeout = 500;
                printerClient.ReceiveTimeout = 500;

                if (!printerClient.ConnectAsync(IPName, PrinterPort).Wait(ConnectTimeout) || !printerClient.Connected)
                {
                    closeport();
                    return false;
                }

                stream = printerClient.GetStream();
                stream.WriteTimeout = 3000;
                stream.ReadTimeout = 300;
                return true;
            }
            catch (Exception e)
            {
                Common.Logging.LogCatch(e, $"PrinterDriverIP.openport: {IPName} {printerModel}");
                closeport();
                return false;
            }
        }

        /// <summary>
        /// Writes one command. Bytes the printer sent before are dropped first, so they are not
        /// taken for the answer to this command.
        /// </summary>
        bool send(byte[] command)
        {
            if (!openport()) return false;
            try
            {
                byte[] buffer = new byte[4096];
                while (stream.DataAvailable) stream.Read(buffer, 0, buffer.Length);

                for (int pos = 0; pos < command.Length; pos += WriteBlock)
                {
                    stream.Write(command, pos, Math.Min(WriteBlock, command.Length - pos));
                }
                stream.Flush();
                return true;
            }
            catch (Exception ex)
            {
                Common.Logging.LogCatch(ex, $"PrinterDriverIP.send: {IPName} {printerModel}");
                closeport();
                return false;
            }
        }

        /// <summary>
        /// Sends a command and collects the answer until isComplete accepts it, the printer stays
        /// silent for AnswerIdle after answering, or AnswerTimeout runs out. Null when the command
        /// could not be sent or the read failed.
        /// </summary>
        byte[]? query(byte[] command, Func<List<byte>, bool> isComplete)
        {
            if (!send(command)) return null;

            var answer = new List<byte>();
            byte[] buffer = new byte[4096];
            try
            {
                DateTime started = DateTime.Now;
                DateTime lastData = started;
                while (true)
                {
                    if (stream.DataAvailable)
                    {
                        int count = stream.Read(buffer, 0, buffer.Length);
                        if (count <= 0) break;
                        answer.AddRange(buffer.Take(count));
                        lastData = DateTime.Now;
                        if (isComplete(answer)) break;
                        continue;
                    }
                    DateTime now = DateTime.Now;
                    if ((now - started).TotalMilliseconds > AnswerTimeout) break;
                    if (answer.Count > 0 && (now - lastData).TotalMilliseconds > AnswerIdle) break;
                    Thread.Sleep(20);
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogCatch(ex, $"PrinterDriverIP.query: {IPName} {printerModel}");
                closeport();
                return null;
            }
            return answer.ToArray();
        }

        private static byte[] CRLF_byte = new byte[] { 13, 10 };
    }
}
