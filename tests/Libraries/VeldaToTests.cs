/*
 * Runs the file-drop interface end to end. A logon XML is written and loaded, a
 * cTaldeToFileWatcher watches the scan folder it names, and each test drops request files there
 * and polls for the matching answer file. One test sends the dropped sale to a local GatewayServer
 * and checks the fields of the saved cXMLAnswer. One blocks the side file with a directory and
 * checks that Save and OnResponse throw while the earlier answer survives. One leaves the first
 * request unanswered and checks that a blank request is still answered while TransactionInProcess
 * stays true. Each test works in its own GUID-named temp folder, which finally deletes.
 */
using System;
using System.IO;
using System.Threading;
using GatewayStandIn;
using TaldeTo;
using VeldaTo;
using Tests.StartChain;
using Xunit;

namespace Tests.Libraries
{
    /// <summary>The file-drop interface (VeldaTo): a cashier program's request file gets its answer file.</summary>
    public class VeldaToTests
    {
        /// <summary>The host's logon file: requests in the "scans" subfolder, answered as .ans files.</summary>
        private static cXMLLogon Logon(string logonFile, delLog log)
        {
            // The scan subfolder and the two extensions written here are what
            // FileProcessing.ScanFolderPath and the handler below read back, so requests go in
            // scans as .req files and are answered as .ans files.
            File.WriteAllText(logonFile, "<tblXMLLogon><username>merchant1</username><clientid>12</clientid><password>pw</password>"
                + "<autoscan>1</autoscan><scansubfolder>scans</scansubfolder><infile_ext>req</infile_ext><outfile_ext>ans</outfile_ext></tblXMLLogon>");
            var logon = new cXMLLogon(log);
            // A failed load stops the test at setup, so a later failure is not put down to the
            // watcher.
            Assert.True(logon.Load(logonFile, false));
            return logon;
        }

        [Fact]
        public void DroppedRequestGetsItsAnswerFile()
        {
            // The same port number both starts the gateway and builds the URL the sale is posted
            // to.
            int port = Ports.Free();
            string url = "http://127.0.0.1:" + port;
            var gateway = new GatewayServer();
            gateway.Start(port);
            // A fresh GUID-named folder keeps request and answer files from being shared with
            // other tests or earlier runs.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string logonFile = Path.Combine(dir, "XMLLogon.xml");
                delLog log = (msg, clear) => { };
                var logon = Logon(logonFile, log);
                string scans = FileProcessing.ScanFolderPath(logon);

                // The cashier host: each request runs as a sale on the gateway and is answered.
                cTaldeToFileWatcher watcher = null;
                // The variable is declared first so the handler closure can call OnResponse on
                // this same watcher; the handler runs only once order1.req is dropped, after the
                // assignment has completed.
                watcher = new cTaldeToFileWatcher(logonFile, logon, logon.username, logon.clientid, true, (file, l, request) =>
                {
                    // Credentials come from the loaded logon and the sale details from the parsed
                    // request file, so order1.req's amount of 30.00 and its card reach the
                    // gateway.
                    var sale = new Transact.ProcessTransactionRequest
                    {
                        username = l.username, password = l.password, transtype = request.transtype, amount = request.amount,
                        cardnumber = request.cardnumber, expmonth = request.expmonth, expyear = request.expyear
                    };
                    var answer = new cXMLAnswer();
                    // Both the transaction and stats URLs point at the local gateway, and its
                    // reply fills the answer that OnResponse writes.
                    answer.FromProcessTransaction(sale, new Transact { transURL = url, statsURL = url }.ProcessTransaction(sale, 10), false, false, 25.0);
                    // The answer path is the request path with the logon's outfile_ext, so
                    // order1.req in scans is answered as order1.ans beside it.
                    watcher.OnResponse(Path.ChangeExtension(file, l.outfile_ext), answer, file);
                }, () => { }, 3, 1, 3, 10, 0, log);

                File.WriteAllText(Path.Combine(scans, "order1.req"), "<XMLVPOS><amount>30.00</amount><transtype>SALE</transtype>"
                    + "<cardnumber>4111111111111111</cardnumber><expmonth>12</expmonth><expyear>28</expyear></XMLVPOS>");
                string answerFile = Path.Combine(scans, "order1.ans");
                // This polls at most 100 times at 100 ms, about 10 seconds; if the answer never
                // appears the loop simply ends and the checks below fail rather than hang.
                for (int i = 0; i < 100 && !File.Exists(answerFile); i++) Thread.Sleep(100);
                // Both the file events and FileHandler are switched off before the answer is read,
                // so the watcher no longer acts on the folder that is inspected and then deleted.
                watcher.Watcher.EnableRaisingEvents = false;
                watcher.FileHandler.Enabled = false;

                var ans = new cXMLAnswer();
                ans.Load(answerFile);
                Assert.Equal("Y", ans.approved);
                Assert.Equal("30.00", ans.approvedamt);
                Assert.Equal(("V", "VISA", "1111"), (ans.cardtype, ans.cardname, ans.last4));
                Assert.Equal(("Yes", "Keyed"), (ans.keyed, ans.entrymode));
                Assert.Equal(("Needed", "Needed"), (ans.signaturestatus, ans.receiptstatus));
                Assert.False(File.Exists(Path.Combine(scans, "order1.yyy")));
            }
            finally
            {
                // The gateway is stopped before the delete, so it is shut down even if removing
                // the folder throws.
                gateway.Stop();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void AnswerThatCannotBeWrittenKeepsTheEarlierAnswer()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string logonFile = Path.Combine(dir, "XMLLogon.xml");
                delLog log = (msg, clear) => { };
                var logon = Logon(logonFile, log);
                string scans = FileProcessing.ScanFolderPath(logon);
                // The handler does nothing and both event sources are switched off right away, so
                // this test drives Save and OnResponse by hand without the watcher touching the
                // folder.
                var watcher = new cTaldeToFileWatcher(logonFile, logon, logon.username, logon.clientid, true, (file, l, request) => { }, () => { }, 3, 1, 3, 10, 0, log);
                watcher.Watcher.EnableRaisingEvents = false;
                watcher.FileHandler.Enabled = false;

                // An earlier answer not yet collected, and a side file that cannot be written (a folder holds its name).
                string answerFile = Path.Combine(scans, "order1.ans");
                File.WriteAllText(answerFile, "earlier answer");
                Directory.CreateDirectory(Path.Combine(scans, "order1.TMP"));

                // Save must throw rather than replace the answer. Because the only blocked path is
                // order1.TMP, the throw shows the save goes through that side file and never
                // reaches order1.ans.
                Assert.ThrowsAny<Exception>(() => new cXMLAnswer { approved = "Y" }.Save(answerFile));
                Assert.Equal("earlier answer", File.ReadAllText(answerFile));
                // OnResponse with the same answer path must pass the failure on and also leave the
                // earlier answer in place.
                Assert.ThrowsAny<Exception>(() => watcher.OnResponse(answerFile, new cXMLAnswer { approved = "Y" }, Path.Combine(scans, "order1.req")));
                Assert.Equal("earlier answer", File.ReadAllText(answerFile));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void BlankRequestIsAnsweredWithoutFreeingTheRunningSale()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string logonFile = Path.Combine(dir, "XMLLogon.xml");
                delLog log = (msg, clear) => { };
                var logon = Logon(logonFile, log);
                string scans = FileProcessing.ScanFolderPath(logon);

                // The host is still running the first sale: it has not answered it yet.
                var handed = new ManualResetEventSlim();
                // The handler only signals handed and never calls OnResponse, so the first sale is
                // left in process with no answer.
                var watcher = new cTaldeToFileWatcher(logonFile, logon, logon.username, logon.clientid, true,
                    (file, l, request) => handed.Set(), () => { }, 3, 1, 3, 10, 0, log);

                File.WriteAllText(Path.Combine(scans, "order1.req"), "<XMLVPOS><amount>30.00</amount><transtype>SALE</transtype></XMLVPOS>");
                // Waiting up to 10 seconds confirms the first request was picked up before the
                // blank one is dropped.
                Assert.True(handed.Wait(10000));
                // Because the handler never writes answers, an answer to this empty file can only
                // come from the watcher itself.
                File.WriteAllText(Path.Combine(scans, "order2.req"), "");
                string answerFile = Path.Combine(scans, "order2.ans");
                for (int i = 0; i < 100 && !File.Exists(answerFile); i++) Thread.Sleep(100);
                watcher.Watcher.EnableRaisingEvents = false;
                watcher.FileHandler.Enabled = false;

                Assert.True(File.Exists(answerFile));
                // The flag set by the first sale must survive answering the blank request.
                Assert.True(watcher.TransactionInProcess);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
