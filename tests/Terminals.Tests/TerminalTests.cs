// The TService's own terminal link wrappers (ITXDLL, ACXDLL, DFCDLL) and datagrammers against the
// terminal stand-ins of stubs/Terminals: bookings read from a terminal are accepted by the parsers,
// cards and times sent are kept, and a terminal that does not answer gives the error path.
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using RENBETIX.TService.TerminalLayer.Models;
using RENBETIX.TService.TerminalLayer.Models.Access;
using RENBETIX.TService.TerminalLayer.Models.Teletime;
using RENBETIX.TService.TerminalLayer.Models.Time;
using Xunit;

namespace Terminals.Tests
{
    public class TerminalTests
    {
        private static readonly string State = Path.Combine(Path.GetTempPath(), "terminals-tests-" + Process.GetCurrentProcess().Id);

        static TerminalTests() => Environment.SetEnvironmentVariable("TERMINALS_STATE_DIR", State);

        private static string Terminal(int port, string bookings)
        {
            string dir = Path.Combine(State, port.ToString());
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "bookings.txt"), bookings);
            return dir;
        }

        private static string Itx(int command, string send)
        {
            string buf = send;
            Assert.Equal(0, ITXDLL.SendeOrder(1, 9, command, ref buf, 1));
            return buf.TrimEnd('\0');
        }

        [Fact]
        public void ItxBookingsAreParsedReadOnceAndDeleted()
        {
            Terminal(10101, "00A1B2 202612180745 1 05\n00A1B2 202612181630 2\n");
            Assert.Equal(1, ITXDLL.OpenKomm("10101:127.0.0.1", ITXPortType.IPSocket, ITXLogMode.None));
            Itx((int)ITXCmd.CMD_VREC_UNDELETE, "");
            var parser = new ITXDatagrammer();
            parser.ParseTE(Itx((int)ITXCmd.CMD_VREC, ""), null, null);
            Assert.Equal("00A1B2", parser.TE.TECardCode);
            Assert.Equal(new DateTime(2026, 12, 18, 7, 45, 0), parser.TE.TEventTime);
            Assert.Equal("05", parser.TE.TEParFG);
            Itx((int)ITXCmd.CMD_VREC, "");
            string end = "";
            Assert.Equal(1, ITXDLL.SendeOrder(1, 9, (int)ITXCmd.CMD_VREC, ref end, 1));
            Itx((int)ITXCmd.CMD_VREC_DELETE, "");
            Assert.Equal("0", Itx((int)ITXCmd.CMD_VREC_COUNT, ""));
            ITXDLL.CloseKommunikation(1);
        }

        [Fact]
        public void ItxCardAndTimeAreKeptByTheTerminal()
        {
            string dir = Terminal(10102, "");
            Assert.Equal(1, ITXDLL.OpenKomm("10102:127.0.0.1", ITXPortType.IPSocket, ITXLogMode.None));
            var cards = new DataTable();
            foreach (string c in new[] { "CardCode", "PIN", "Profile1", "AccountTime", "GLastPresenceChange", "LastPresenceChange", "GPresenceState", "PresenceState", "Blocked", "ValidityInLastSetting", "PermKeyInfo", "PermKeyOfficial", "PermKeySel", "PermProject", "AccessProfile", "EventLogMode" })
                cards.Columns.Add(c, cards.Columns.Count < 3 ? typeof(string) : cards.Columns.Count < 6 ? typeof(DateTime) : typeof(int));
            DataRow row = cards.NewRow();
            row["CardCode"] = "00A1B2";
            row["AccessProfile"] = 1;
            string tele = new ITXDatagrammer().BuildCard(row, "V.4.20", Teletype.CardWithCardcode, out string id);
            Assert.Equal(tele, Itx((int)ITXCmd.CMD_SALDO_ID, tele));
            Assert.Equal("1", Itx((int)ITXCmd.CMD_GETINFO, "K"));
            Assert.Contains(tele, File.ReadAllText(Path.Combine(dir, "cards.txt")));
            string time = DateTime.Now.AddHours(-2).ToString("yyyyMMddHHmmss");
            Itx((int)ITXCmd.CMD_TIME, time + "1");
            Assert.StartsWith(time.Substring(0, 11), Itx((int)ITXCmd.CMD_GETINFO, "T"));
            Assert.Matches(@"^\d\d\.", Itx((int)ITXCmd.CMD_GETINFO, "S"));
            ITXDLL.CloseKommunikation(1);
        }

        [Fact]
        public void TerminalWithoutFolderDoesNotAnswer()
        {
            Assert.Equal(-1, ITXDLL.OpenKomm("10199:127.0.0.1", ITXPortType.IPSocket, ITXLogMode.None));
            Assert.Contains("10199", ITXDLL.GetLastErrorMessage());
            string ip = "127.0.0.1";
            Assert.True(ACXDLL.OpenKommNet(10199, ref ip, ACXLogMode.None) <= 0);
        }

        [Fact]
        public void AcxBookingIsParsedAndConfirmedByAck()
        {
            Terminal(10103, "12345 20261218091500 9\n");
            string ip = "127.0.0.1", buf = "";
            int h = ACXDLL.OpenKommNet(10103, ref ip, ACXLogMode.None);
            Assert.True(h > 0);
            ACXDLL.SendeTele(h, 1, 0, (int)ACXCmd.SCMD_REQ_BUCH, ref buf, 1);
            Assert.Equal(15, ACXDLL.WarteAufTele(h, 1, 0, ref buf, 1));
            var parser = new ACXDatagrammer();
            parser.ParseTE(buf.Substring(0, buf.IndexOf('\0')), null, null);
            Assert.Equal("12345", parser.TE.TECardCode);
            Assert.Equal(new DateTime(2026, 12, 18, 9, 15, 0), parser.TE.TEventTime);
            ACXDLL.SendeTele(h, 1, 0, (int)ACXCmd.SCMD_ACK, ref buf, 2);
            buf = "";
            ACXDLL.SendeTele(h, 1, 0, (int)ACXCmd.SCMD_REQ_BUCH, ref buf, 3);
            Assert.Equal((int)ACXRetCode.RET_EOF, ACXDLL.WarteAufTele(h, 1, 0, ref buf, 1));
            ACXDLL.CloseKommunikation(h);
        }

        [Fact]
        public void DfcRecordAndCardListFollowTheTerminalsDescriptions()
        {
            string dir = Terminal(10104, "4711 202612181200 1 07\n");
            Type dll = typeof(ITXDLL).Assembly.GetType("RENBETIX.TService.TerminalLayer.Models.Dfc.DFCDLL");
            object Call(string name, params object[] args) => dll.GetMethod(name, BindingFlags.Public | BindingFlags.Static).Invoke(null, args);
            Assert.Equal("Ok", Call("OpenKomm", 2, 254, 3, "127.0.0.1", 10104, 1500).ToString());
            var args = new object[] { 2, 254, new byte[255], new int[1] };
            Assert.Equal("ReadOffline", Call("GetRecord", args).ToString());
            byte[] rec = (byte[])args[2];
            Assert.Equal("4711", Encoding.ASCII.GetString(rec, 1, 4));
            Assert.Equal(new byte[] { 20, 26, 12, 18, 12, 0 }, new ArraySegment<byte>(rec, 21, 6));
            args = new object[] { 2, 254, new int[1] };
            Assert.Equal("AckOffline", Call("SendAckRecord", args).ToString());
            Assert.Equal("Eof", Call("GetRecord", 2, 254, new byte[255], new int[1]).ToString());
            Call("ClearList", 2);
            Assert.Equal("Ok", Call("MakeList", 2, 0, 1, "4711".PadRight(21, '\0') + "Meier".PadRight(31, '\0') + "1234".PadRight(9, '\0')).ToString());
            Assert.Equal("Ok", Call("LoadList", args).ToString());
            Assert.Equal("4711\tMeier\t1234\n", File.ReadAllText(Path.Combine(dir, "list-IDCards.txt")));
            Call("CloseKomm", 2);
        }

        [Fact]
        public void TeletimeBookingsAnsweredThroughTheExchangeFolder()
        {
            string exch = Path.Combine(State, "tts");
            Directory.CreateDirectory(Path.Combine(exch, "00999"));
            File.WriteAllText(Path.Combine(exch, "00999", "bookings.txt"), "1234 20261218080000 4\n");
            var responder = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ttsresponder"), exch) { UseShellExecute = false });
            try
            {
                Assert.Equal("1", Answer(exch, "00999201", "SendeKarten0\nAnzahl=1\nKarte = 1234, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0\n")[0]);
                string[] lines = Answer(exch, "00999401", "GibBuchungen0\n");
                Assert.Equal("Anzahl=1", lines[0]);
                var parser = new TTSDatagrammer();
                parser.ParseTE(lines[1], 0, 0);
                Assert.Equal("1234", parser.TE.TEPIN);
                Assert.Equal(new DateTime(2026, 12, 18, 8, 0, 0), parser.TE.TEventTime);
            }
            finally { responder.Kill(); }
        }

        private static string[] Answer(string exch, string name, string cmd)
        {
            File.WriteAllText(Path.Combine(exch, name + ".cmd"), cmd, Encoding.GetEncoding(850));
            string atw = Path.Combine(exch, name + ".atw");
            for (int i = 0; i < 40 && !File.Exists(atw); i++) Thread.Sleep(100);
            return File.ReadAllLines(atw, Encoding.GetEncoding(850));
        }
    }
}
