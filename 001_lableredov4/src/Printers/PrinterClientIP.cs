/*
 * Sends raw command bytes to a label printer and polls it for status over a TCP connection to port
 * 9100 of an IP address given as text. A single client and stream are kept open between calls:
 * openport reuses them while the OS reports the connection as established, and rebuilds them after
 * a failure sets NeedToReconnect. sendcommand writes a job with up to four attempts.
 * Godex_GetPrinterFullStatus and TSC_GetPrinterFullStatus each send a model-specific query and
 * parse the comma-separated reply into a TSC_AdvancedStatus. Dispose closes the connection.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using static System.Net.Mime.MediaTypeNames;

namespace Printers
{
    public class PrinterClientIP : IDisposable
    {
        private const int BaseIndex = 768;

        /// <summary>
        /// Shared by openport and every I/O method; closeport nulls it so the next openport builds
        /// a fresh client.
        /// </summary>
        TcpClient printerClient;
        NetworkStream stream;

        /// <summary>
        /// Set by any failed send or status query and by a Godex exception; only a successful
        /// connect in openport clears it, and while it is set openport discards the existing client
        /// before connecting.
        /// </summary>
        bool NeedToReconnect = false;

        string IPName = "";

        PrinterSelect printerSelect = PrinterSelect.None;
        PrinterModels printerModel = PrinterModels.UNDEFINED;

        /// <summary>
        /// Only a literal IPv4 or IPv6 address enables I/O; a host name leaves printerSelect at
        /// None, so openport and sendcommand return false without touching the network.
        /// </summary>
        public PrinterClientIP(string _printerName, string _model)
        {
            // The catalog rule (PrinterModelCatalog): TSC first, ARNI uses the TSC commands.
            printerModel = Common.PrinterModelCatalog.Get(_model).CodeGenerationModel;

            // получится ли преобразовать строку в IP
            if (IPAddress.TryParse(_printerName, out IPAddress _))
            {
                IPName = _printerName;
                printerSelect = PrinterSelect.IP;

            }
            else
            {
                IPName = "";
                printerSelect = PrinterSelect.None;
            }

        }
       

        public void Dispose()
        {
            closeport();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Looks the socket up in the OS table of active TCP connections, matching both ports and
        /// both addresses, and returns Unknown when nothing matches or anything throws. For a new
        /// TcpClient that never connected, the endpoints are null, so dereferencing them throws and
        /// the result is Unknown, which makes openport go on to connect.
        /// </summary>
        public TcpState GetConnectionState(TcpClient tcpClient)
        {
            try
            {
                var properties = IPGlobalProperties.GetIPGlobalProperties();
                var connections = properties.GetActiveTcpConnections();

                var localEnd = (IPEndPoint)tcpClient.Client.LocalEndPoint;
                var remoteEnd = (IPEndPoint)tcpClient.Client.RemoteEndPoint;

                // Нормализуем IPv4-маппированные адреса
                var normalizedLocalAddr = localEnd.Address.IsIPv4MappedToIPv6
                    ? localEnd.Address.MapToIPv4()
                    : localEnd.Address;
                var normalizedRemoteAddr = remoteEnd.Address.IsIPv4MappedToIPv6
                    ? remoteEnd.Address.MapToIPv4()
                    : remoteEnd.Address;

                // Проверяем каждое соединение на совпадение IP-адресов и портов
                var matchingConnection = connections.FirstOrDefault(x =>
                    x.LocalEndPoint.Port == localEnd.Port &&
                    x.RemoteEndPoint.Port == remoteEnd.Port &&
                    IPAddressEquals(x.LocalEndPoint.Address, normalizedLocalAddr) &&
                    IPAddressEquals(x.RemoteEndPoint.Address, normalizedRemoteAddr)
                );

                return matchingConnection?.State ?? TcpState.Unknown;
            }
            catch
            {
                return TcpState.Unknown;
            }
        }

        /// <summary>
        /// Метод для сравнения IP адресов с учетом канонической формы (IPv4/IPv6)
        /// </summary>
        private bool IPAddressEquals(IPAddress addr1, IPAddress addr2)
        {
            if (addr1 == null || addr2 == null)
                return false;

            // Нормализуем к единой форме (например, оба в IPv4 если это возможно)
            if (addr1.AddressFamily != addr2.AddressFamily)
            {
                if (addr1.IsIPv4MappedToIPv6)    addr1 = addr1.MapToIPv4();
                if (addr2.IsIPv4MappedToIPv6)    addr2 = addr2.MapToIPv4();
            }

            return addr1.Equals(addr2);
        }

        /// <summary>
        /// Инициализация порта
        /// </summary>
        /// <returns></returns>
        bool openport()
        {
            // Returns true either when the current socket is still established and no reconnect is
            // pending, or after a new connect succeeds. On failure it logs and returns false, and
            // the caller decides whether to set NeedToReconnect.
            if (printerSelect == PrinterSelect.None) return false;

            try
            {
                if (printerClient == null)  printerClient = new TcpClient();
                
                // Если необходимо переинициализировать порт, заново создаем объект
                if (NeedToReconnect)
                {
                    if (stream != null) stream.Close();
                    if (printerClient != null) printerClient.Close();
                    // The short pause comes between closing the old socket and creating the new
                    // client.
                    Thread.Sleep(100);

                    printerClient = new TcpClient();
                }

                if (GetConnectionState(printerClient) == TcpState.Established && NeedToReconnect == false)
                    return true;

                // Appends a line to opport.txt in the process working directory on every real
                // connect attempt.
                File.AppendAllText("opport.txt", "Open\r\n");

                printerClient.SendTimeout = 500;
                printerClient.ReceiveTimeout = 500;

                // 9100 is the printer's raw TCP port; Connect blocks and throws on failure, which
                // is caught below.
                printerClient.Connect(IPName, 9100);

                if (printerClient.Connected == false)
                {
                    printerClient.Close();
                    return false;
                }

                stream = printerClient.GetStream();
        
                // These 300 ms timeouts bound each blocking Read/Write on the stream, so a silent
                // printer surfaces as an IOException instead of a hang.
                stream.WriteTimeout = 300;
                stream.ReadTimeout = 300;

                NeedToReconnect = false;
                return true;
            }
            catch (Exception e)
            {
                Common.Logging.LogCatch(e, $"Openport: {IPName} {printerModel}");
                return false;
            }
        }

        /// <summary>
        /// Закрываем порт
        /// </summary>
        void closeport()
        {
            // Nulls the client but leaves the stream field set; NeedToReconnect is not changed
            // here.
            File.AppendAllText("opport.txt", "Close\r\n");
            if (stream != null) stream.Close();
            if (printerClient != null) printerClient.Close();
            printerClient = null;

        }

        private string GetTmRead(bool isRead, bool Extra)
        {
            DateTime dtNow = DateTime.Now;
            // Produces text such as "14:03:07.045: Read (Ex)", with milliseconds padded to three
            // digits.
            return $"{dtNow.ToLongTimeString()}.{dtNow.Millisecond:000}: {(isRead ? "Read" : "Write")} {(Extra ? "(Ex)" : "")}\r\n";
        }

        public bool Godex_GetPrinterFullStatus(out TSC_AdvancedStatus result, out int trycount)
        {
            var globalCounter = 0;
            var receivedCount = 0;
            result = null;

            byte[] buffer = new byte[1000];
            // -1 means no valid reply was parsed and -2 means an exception occurred; on success it
            // is set from globalCounter.
            trycount = -1;

            var step = 0;


            try
            {
                if (openport())
                {
                    step = 1;

                    // Reads and discards any bytes already waiting, so a stale reply from an
                    // earlier request is not parsed as the answer to this query.
                    if (stream.DataAvailable)   stream.Read(buffer, 0, buffer.Length);
                    
                    step = 2;

                    string fullstatus = "~S,LABEL\r\n~S,STATUS\r\n";
                    byte[] data = Encoding.ASCII.GetBytes(fullstatus);
                    stream.Write(data, 0, data.Length);

                    receivedCount = 0;

                    step = 3;

                    result = new TSC_AdvancedStatus();

                    // Polls up to 10 times with 20 ms sleeps, appending each read to the buffer so
                    // a reply split across packets is joined before parsing.
                    for (var attempt = 0; attempt < 10; attempt++)
                    {
                        if (stream.DataAvailable)
                        {
                            step++;
                            try
                            {
                                receivedCount += stream.Read(buffer, receivedCount, buffer.Length - receivedCount);
                            }
                            catch (Exception)
                            {
                                continue;
                            }
                            step++;

                            var reply = System.Text.Encoding.Default.GetString(buffer, 0, receivedCount);

                            // The reply is tokenized on CR, LF and commas together, so the first
                            // two tokens are the first two fields regardless of line breaks.
                            string[] bufferstrings = reply.Split(
                                        new Char[] { '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries
                                    );

                            if (bufferstrings.Length >= 3)
                            {
                                bool isGood = true;
                                // Success needs both the first and second tokens to be integers.
                                // For example, a reply starting "3,50" gives LabelsInBuffer 3,
                                // Status 50 and isPrinting true, while a second token of 1 or 2
                                // sets isErrorPaper.
                                if (int.TryParse(bufferstrings[0], out result.LabelsInBuffer) == false) { isGood = false; }

                                if (int.TryParse(bufferstrings[1], out var stat) == false) { isGood = false; }
                                if (stat == 50) { result.isPrinting = true; }
                                if (stat == 1 || stat == 2) { result.isErrorPaper = true; }
                                result.Status = stat;

                                if (isGood)
                                {
                                    step = 100;
                                    trycount = globalCounter + 1;

                                    return true;
                                }
                            }
                        }
                        Thread.Sleep(20);
                    }


                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogCatch(ex, $"Godex_GetPrinterFullStatus {IPName}");
                trycount = -2;
                NeedToReconnect = true;
            }

            // Whenever no valid reply was parsed, result is null and the call fails.
            result = null;

            return false;
        }

        /// <summary>
        /// Запрашивает у принтера TSC полный статус.
        /// При неудаче помечает порт для переподключения.
        /// </summary>
        public bool TSC_GetPrinterFullStatus(out TSC_AdvancedStatus result)
        {
            result = null;
            int globalCounter = 0;

            try
            {
                if (openport())
                {
                    // This fixed byte sequence is the status query sent to the printer.
                    byte[] byteStatus = { 0x7E, 0x48, 0x53, (byte)0xD, (byte)0xA };
                    stream.Write(byteStatus, 0, byteStatus.Length);

                    byte[] buffer = new byte[1000];


                    var counter = 0;
                    var receivedCount = 0;
 

                    char[] splitter = { '\r', '\n' };

                    result = new TSC_AdvancedStatus();

                    // Each Read blocks up to the 300 ms ReadTimeout, and a timeout throws into the
                    // catch below. The post-increment means Step is 1 when the first read succeeds
                    // and 5 when all four reads pass without a usable reply.
                    while (counter++ < 4)
                    {
                        receivedCount += stream.Read(buffer, receivedCount, 1000 - receivedCount);

                        string[] multistatus =  Encoding.Default.GetString(buffer, 0, receivedCount)
                            .Split(splitter, StringSplitOptions.RemoveEmptyEntries);
                            
                        // Waits for at least three non-empty lines, then uses only the first, with
                        // control characters 2 and 3 stripped from its ends.
                        if (multistatus.Length >= 3)
                        {
                            multistatus = multistatus[0]
                                .Trim( new char[] { (char)2, (char)3 })
                                .Split(',');

                            // Needs at least 12 comma fields. Field 1 gives the paper error, field
                            // 2 the pause error, field 4 the labels in buffer and field 5 the
                            // buffer-full flag.
                            if (multistatus.Length>=12)
                            {
                                if (int.TryParse(multistatus[5], out int bufstate))
                                {
                                    result.isBufferFull = bufstate != 0;
                                }
                                else
                                {
                                    // A non-numeric field only clears isNotErrors; the method
                                    // still returns true with the remaining fields filled in.
                                    result.isNotErrors = false;
                                }

                                if (int.TryParse(multistatus[4], out int labelinbuf))
                                {
                                    result.LabelsInBuffer = labelinbuf;
                                }
                                else
                                {
                                    result.isNotErrors = false;
                                }

                                if (int.TryParse(multistatus[1], out int errorpaper))
                                {
                                    result.isErrorPaper = errorpaper != 0;
                                }
                                else
                                {
                                    result.isNotErrors = false;
                                }

                                if (int.TryParse(multistatus[2], out int errorpause))
                                {
                                    result.isErrorPause = errorpause != 0;
                                }
                                else
                                {
                                    result.isNotErrors = false;
                                }
                                result.Status = 0;
                                result.GlobalCount = globalCounter;
                                result.Step = counter;

                                return true; ;

                            }

                        }



                        Thread.Sleep(20);
                    }
                    // When the loop runs out, result is returned as a non-null object holding only
                    // Step, together with false.
                    result.Step = counter;
                }
            }
            catch (Exception ex)
            {
                Common.Logging.LogCatch(ex, $"TSC_GetPrinterFullStatus: {IPName}");
            }

            // Every path that does not return true reaches this line, including a failed openport,
            // so the next openport rebuilds the connection.
            NeedToReconnect = true;

            return false;
        }



        /// <summary>
        /// Tries up to four times. Each attempt opens or reuses the connection, drains any pending
        /// input, writes the whole command and waits 50 ms before reporting success. A failed open
        /// or a thrown write marks the connection for rebuilding, so the next attempt reconnects
        /// from scratch.
        /// </summary>
        public bool sendcommand (byte[] command )
        {
            if (printerSelect == PrinterSelect.None) { return false; }

            var times = 0;
            var tmNow = DateTime.Now;

            for (times = 0; times < 4;)
            {
                try
                {
                    if (openport())
                    {
                        byte[] buffer = new byte[5000];
                        // Reads and discards any unread status replies, so later status queries
                        // don't see them.
                        if (stream.DataAvailable) stream.Read(buffer, 0, buffer.Length);

                        stream.Write(command, 0, command.Length);

                        Thread.Sleep(50);

                        return true;


                    }
                }
                catch (Exception ex) { Common.Logging.LogCatch(ex, $"sendcommand: {IPName} {printerModel}"); }

                NeedToReconnect = true;

                times++;
            }



            return false;
        }

        private static byte[] CRLF_byte = new byte[] { 13, 10 };
    }
}
