/*
 * Checks the spam filter from teaching through to incoming mail. Stored mails get words made new
 * for each run and are taught as spam (100) or ham (0), then checked or marked. A small POP3
 * server on a loopback port serves one message, so the email automation service can download a
 * mail that carries a taught spam word. The check then confirms that this mail is stored as spam
 * and opens no incident. Totals re-reads the committed ham and spam counters, so the checks can
 * compare them before and after to show what teaching, checking and marking each change.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NUnit.Framework;
using RenridorAntiSpam.SpamFilter.Knowledge;
using Renridor.ServiceDesk.HelpDesk.Emails;
using Renridor.ServiceDesk.HelpDesk.ImportExport;
using Renridor.ServiceDesk.HelpDesk.SpamFilter;

namespace Renridor.ServiceDesk.Tests.HelpDesk
{
    [TestFixture]
    public class SpamFilterTests : DatabaseTest
    {
        /// <summary>
        /// A POP3 mailbox on a local port that serves one message to one session.
        /// </summary>
        private class Pop3Mailbox : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system choose a free port. The Port property reads the chosen one
            /// back once Start has run.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly string _message;
            /// <summary>
            /// The UID reported for the single message. The check later finds the stored mail by
            /// this value as its message ID.
            /// </summary>
            public readonly string Uid = Guid.NewGuid().ToString("N");

            public Pop3Mailbox(string message)
            {
                _message = message;
                _listener.Start();
                // The serving thread is marked background, so an unfinished session cannot keep
                // the process alive after the checks end.
                new Thread(Serve) { IsBackground = true }.Start();
            }

            public int Port
            {
                get { return ((IPEndPoint) _listener.LocalEndpoint).Port; }
            }

            private void Serve()
            {
                try
                {
                    Answer();
                }
                catch (Exception)
                {
                    // The test closed the mailbox before or while the reader used it.
                }
            }

            private void Answer()
            {
                // Accepts one client only. After QUIT, or when the client closes the stream, the
                // method returns and no further session is served.
                using (TcpClient client = _listener.AcceptTcpClient())
                using (StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII))
                using (StreamWriter writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
                {
                    writer.WriteLine("+OK ready");
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string[] words = line.Split(' ');
                        // Commands are matched on their first word without regard to case.
                        // Arguments such as the message number are ignored, since there is only
                        // one message.
                        switch (words[0].ToUpperInvariant())
                        {
                            case "CAPA":
                                // Multi-line replies end with a line holding a single dot, as POP3
                                // requires.
                                writer.Write("+OK\r\nUSER\r\nUIDL\r\n.\r\n");
                                break;
                            case "STAT":
                                // Reports one message, whose size is the length of the text.
                                writer.WriteLine("+OK 1 " + _message.Length);
                                break;
                            case "LIST":
                                writer.Write("+OK\r\n1 " + _message.Length + "\r\n.\r\n");
                                break;
                            case "UIDL":
                                writer.Write("+OK\r\n1 " + Uid + "\r\n.\r\n");
                                break;
                            case "RETR":
                                writer.Write("+OK\r\n" + _message + "\r\n.\r\n");
                                break;
                            case "QUIT":
                                writer.WriteLine("+OK");
                                return;
                            // Any other command, such as USER, PASS or DELE, gets +OK, so login
                            // and clean-up succeed.
                            default:
                                writer.WriteLine("+OK");
                                break;
                        }
                    }
                }
            }

            public void Dispose()
            {
                // Stopping the listener makes a pending AcceptTcpClient throw, and Serve swallows
                // that exception.
                _listener.Stop();
            }
        }

        private static string Message(string from, string subject, string body)
        {
            // Header lines are separated by CRLF, and an empty line separates them from the body.
            return "From: " + from + "\r\nTo: desk@example.org\r\nSubject: " + subject +
                   "\r\nDate: Mon, 3 Jun 2024 10:00:00 +0000\r\nContent-Type: text/plain\r\n\r\n" + body;
        }

        /// <summary>
        /// A stored mail whose words, sender included, are all new, so that only what the test
        /// teaches counts, whatever the database learned before.
        /// </summary>
        private Email Mail(string text, int spam)
        {
            string sender = Word("sender");
            Email email = Container.CreateEntity<Email>();
            email.MessageID = Unique("message");
            email.FromName = sender;
            email.FromEmail = sender + "@" + Word("host") + "." + Word("domain");
            email.Subject = Word("subject");
            email.RawEmail = text;
            email.ReceivedOn = DateTime.Now;
            email.SentOn = DateTime.Now;
            email.Spam = spam;
            return Save(email);
        }

        private static string Word(string name)
        {
            // Spaces are removed so the unique name stays one word when the mail text is split
            // into words.
            return Unique(name).Replace(" ", "");
        }

        [Test]
        public void TaughtFilterClassesMailsAndASpamMailFromTheMailboxOpensNoIncident()
        {
            string spam = Word("casino");
            string ham = Word("invoice");
            // Each pair of spam mails, and each pair of ham mails, shares one word, while the
            // second word differs. So the shared word is the one taught twice.
            SpamFilterHelper.TeachSpamFilter(Mail(spam + " " + Word("jackpot"), 100));
            SpamFilterHelper.TeachSpamFilter(Mail(spam + " " + Word("bonus"), 100));
            SpamFilterHelper.TeachSpamFilter(Mail(ham + " " + Word("toner"), 0));
            SpamFilterHelper.TeachSpamFilter(Mail(ham + " " + Word("quota"), 0));

            // A mail holding the spam word scores 100, and one holding the ham word scores 0.
            Assert.AreEqual(100, SpamFilterHelper.CheckEmail(Mail("Play " + spam + " today", 0)));
            Assert.AreEqual(0, SpamFilterHelper.CheckEmail(Mail("About the " + ham, 0)));

            EmailAccount account = Container.CreateEntity<EmailAccount>();
            account.Name = Unique("Mailbox");
            account.AutomationMode = EmailAutomationMode.AutomationSmartModeWithUserRegistration;
            account.UseEmailDownloadProtocol = (long) EmailDownloadProtocol.POP3;
            // The account points at the local mailbox over POP3. Its port is set only inside the
            // using block, once the mailbox has bound one.
            account.PopServer = "127.0.0.1";
            account.PopUsername = "desk";
            account.PopPassword = "secret";
            string uid;
            using (Pop3Mailbox mailbox = new Pop3Mailbox(Message("promo@example.net", "Offer", "Play " + spam + " today")))
            {
                uid = mailbox.Uid;
                account.PopPort = mailbox.Port;
                Save(account);
                try
                {
                    // Reads mail through the account saved just above, which downloads the one
                    // message holding the spam word.
                    Container.Resolve<EmailAutomationService>().CheckMailAndOpenIncidents();
                }
                finally
                {
                    // The account is marked deleted in finally, so later mail checks do not try
                    // the closed mailbox.
                    account.Deleted = true;
                    Save(account);
                }
            }

            UnitOfWork.Restart();
            // The stored mail is found by its POP3 UID. A spam score of 100 and an IncidentID of 0
            // show it was kept but opened no incident.
            Email read = Container.Resolve<EmailRepository>().GetByMessageID(uid);
            Assert.AreEqual(100, read.Spam);
            Assert.AreEqual(0, read.IncidentID);
        }

        [Test]
        public void HamTaughtWordsStayHamHoweverManyMailsWereChecked()
        {
            string ham = Word("printer") + " " + Word("toner") + " " + Word("empty");
            // Every round teaches new spam words, but the same ham text, so the ham words reach
            // three ham occurrences.
            for (int i = 0; i < 3; i++)
            {
                SpamFilterHelper.TeachSpamFilter(Mail(Word("casino") + " " + Word("jackpot"), 100));
                SpamFilterHelper.TeachSpamFilter(Mail(ham, 0));
            }

            // As after a thousand more mails were checked and counted as ham.
            SpamFilterStatistics statistics = Container.Resolve<SpamFilterStatisticsRepository>().GetEntity();
            statistics.TotalHam += 1000;
            // Only the ham total moves. The word counts for the ham text stay as they were taught.
            Save(statistics);

            Assert.AreEqual(0, SpamFilterHelper.CheckEmail(Mail(ham, 0)));
        }

        [Test]
        public void TeachingCountsAWordInOneLowerCaseRecordWhileCheckingOnlyCountsTheMail()
        {
            string word = Word("Lottery");
            SpamFilterHelper.TeachSpamFilter(Mail(word, 100));
            // The upper-case copy counts toward the same word, so the one record reaches two spam
            // occurrences.
            SpamFilterHelper.TeachSpamFilter(Mail(word.ToUpper(), 100));
            string unknown = Word("unknown");
            // Totals restarts the unit of work, so these are the counts committed before the
            // check.
            long[] before = Totals();

            Assert.AreEqual(100, SpamFilterHelper.CheckEmail(Mail(unknown + " " + word, 0)));

            // Index 0 is ham and index 1 is spam. The check adds one to the spam total only, and
            // stores no record for the unknown word.
            Assert.AreEqual(new[] { before[0], before[1] + 1 }, Totals());
            SpamFilterKnowledgeRepository knowledge = Container.Resolve<SpamFilterKnowledgeRepository>();
            Assert.IsNull(knowledge.GetWordInfo(unknown));
            ExtendedWordInfo learned = (ExtendedWordInfo) knowledge.GetWordInfo(word);
            // The stored word is the lower-case form, whichever case was taught.
            Assert.AreEqual(word.ToLower(), learned.Word);
            Assert.AreEqual(2, learned.OccurencesSpam);
            Assert.AreEqual(0, learned.OccurencesHam);
        }

        [Test]
        public void MarkingMovesTheMailBetweenTheTotalsAndTeachesItsWordsOnlyOnAChange()
        {
            string word = Word("newsletter");
            long[] before = Totals();
            Email email = Mail(word, 0);

            // The first mark changes the mail and returns true. The repeated mark finds it already
            // spam and returns false.
            Assert.IsTrue(SpamFilterHelper.MarkSpam(email));
            Assert.IsFalse(SpamFilterHelper.MarkSpam(email));

            // Against the count taken before the mail was saved, marking lowers ham by one and
            // raises spam by one.
            Assert.AreEqual(new[] { before[0] - 1, before[1] + 1 }, Totals());
            email = Container.Resolve<EmailRepository>().GetByMessageID(email.MessageID);
            Assert.AreEqual(100, email.Spam);

            // Marking back returns true once, then false, mirroring the spam marks.
            Assert.IsTrue(SpamFilterHelper.MarkNotSpam(email));
            Assert.IsFalse(SpamFilterHelper.MarkNotSpam(email));

            // Both totals are back at their starting values, and Spam is 0 again.
            Assert.AreEqual(before, Totals());
            Assert.AreEqual(0, Container.Resolve<EmailRepository>().GetByMessageID(email.MessageID).Spam);
            WordInfo learned = Container.Resolve<SpamFilterKnowledgeRepository>().GetWordInfo(word);
            // Each real change taught the word once, so it has one spam and one ham occurrence.
            // The repeated marks taught nothing.
            Assert.AreEqual(1, learned.OccurencesSpam);
            Assert.AreEqual(1, learned.OccurencesHam);
        }

        /// <summary>
        /// The stored ham and spam totals, read in a new unit of work so that only what was
        /// committed counts.
        /// </summary>
        private long[] Totals()
        {
            UnitOfWork.Restart();
            SpamFilterStatistics statistics = Container.Resolve<SpamFilterStatisticsRepository>().GetEntity();
            // Ham comes first and spam second, the order the callers compare against.
            return new[] { statistics.TotalHam, statistics.TotalSpam };
        }
    }
}
