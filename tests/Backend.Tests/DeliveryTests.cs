/*
 * Each test builds a small input for one delivery helper (SMS splitting, webcast filling, ERS
 * mapping, e-mail building), calls it once and asserts on the result. Members that are not public
 * are reached by reflection: SMSSender through Activator with nonPublic set, and EmailSender's
 * AddAttachments through GetMethod with its exact parameter types. Only the attachment test writes
 * files, into a fixed subfolder of the temp directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BRINENIX;
using KSEmail;
using KSLogger;
using KSWebcast;
using MitaVel;
using MitaVel.ERS;
using PrinoNor;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The delivery modules' own rules that need no database or server: SMS splitting, webcast
    /// template filling, ERS message mapping and e-mail body/attachment building.
    /// </summary>
    public class DeliveryTests
    {
        /// <summary>
        /// Fetched from the factory on every access, under the "Delivery" category.
        /// </summary>
        private static KSLogger.KSLogger Logger { get { return KSLoggerFactory.getInstance().getKSLogger("Delivery"); } }

        [Fact]
        public void LongSmsText_IsSplitIntoChunksInOrder()
        {
            // Passing true lets Activator use a non-public parameterless constructor.
            var sender = (SMSSender)Activator.CreateInstance(typeof(SMSSender), true);
            // 3200 characters: two full chunks of 1500 and a remainder of 200. Each chunk is a
            // distinct letter, so a reordering would show.
            string text = new string('a', 1500) + new string('b', 1500) + new string('c', 200);

            var parts = sender.Split(text, 1500).ToList();

            Assert.Equal(new[] { 1500, 1500, 200 }, parts.Select(p => p.Length));
            // Joining the chunks gives back the original text, so no character is lost or moved.
            Assert.Equal(text, string.Concat(parts));
            // Empty input yields no chunks at all, not one empty chunk.
            Assert.Empty(sender.Split(string.Empty, 1500));
        }

        [Fact]
        public void WebcastTemplate_IsFilled_AndTheMessageIsExpandedOnlyOnce()
        {
            // The package message is wrapped in HTML markers and itself contains placeholders,
            // including {EVENT_MESSAGE}.
            var web = new KSOutWebcast
            {
                User = new SubscriberUser { Name = "Ann Lee", First = "Ann" },
                WebCastPackage = new Package
                {
                    Webcast_Subject = "Late orders",
                    Event = "Order check",
                    Webcast_Message = "{BEGIN*HTML}Orders for {SUBSCRIBER_FIRST}: {EVENT_MESSAGE}{END*HTML}"
                },
                WebcasterReportURL = "http://reports/1.pdf"
            };

            string text = new WebcastFormatter(Logger).TranslateText(
                "<h1>{EVENT_SUBJECT_COLOR}</h1>{SUBSCRIBER_NAME}|{EVENT_MESSAGE}|{EVENT_APPLICATION}|{EVENT_REPORT_URL}", web);

            // The message is inserted without its markers and with {SUBSCRIBER_FIRST} filled. The
            // {EVENT_MESSAGE} inside it stays literal, so expansion is not repeated.
            // {EVENT_APPLICATION} becomes empty because no application is set.
            Assert.Equal("<h1>Late orders</h1>Ann Lee|Orders for Ann: {EVENT_MESSAGE}||http://reports/1.pdf", text);
        }

        [Fact]
        public void WebcastColour_IsInsertedIntoTheCell()
        {
            var formatter = new WebcastFormatter(Logger);

            // Code "R" adds a bgcolor attribute to the cell that holds the text. Code "D" leaves
            // the cell unchanged.
            Assert.Equal("<td bgcolor=\"#FF0000\">Total</td>", formatter.SetWebCastColor("<td>Total</td>", "R", "Total"));
            Assert.Equal("<td>Total</td>", formatter.SetWebCastColor("<td>Total</td>", "D", "Total"));
        }

        [Fact]
        public void ErsMessages_AreMappedToInboxRows_AndMailWithoutSenderIsDropped()
        {
            var received = new DateTime(2024, 5, 6, 13, 14, 0);
            // The second message has an empty sender. The Single below shows that it is dropped.
            var schemas = new List<EmailSchema>
            {
                new EmailSchema
                {
                    AccountId = 7, From = "a@x.com", FromName = "A", Message = "hi", ReceivedDate = received,
                    To = new[] { new PELVONORRecipient { Address = "b@x.com" }, new PELVONORRecipient { Address = "c@x.com" } },
                    Attachments = new[] { new PELVONORAttachment { Location = @"C:\ers", Name = "inv", Extension = ".pdf" } }
                },
                new EmailSchema { From = "", Message = "no sender" }
            };

            var inbox = new MessageMapper(Logger).MapMessages(schemas);

            var row = Assert.Single(inbox);
            Assert.Equal(7, row.AccountId);
            // Each address is followed by a semicolon, including the last one.
            Assert.Equal("b@x.com;c@x.com;", row.To);
            // CC and Subject, which are not set, come out as empty strings, not null.
            Assert.Equal(string.Empty, row.CC);
            Assert.Equal(string.Empty, row.Subject);
            Assert.Equal("hi", row.PlainTextMessage);
            // Only the date part of the received time is kept.
            Assert.Equal(received.Date, row.Received);
            Assert.Equal(1, row.AttachmentCount);
            // Each file is location plus name plus extension. The names list omits the extension,
            // and both lists end in a semicolon.
            Assert.Equal(@"C:\ers\inv.pdf;", row.AttachmentFiles);
            Assert.Equal("inv;", row.AttachmentNames);
        }

        [Fact]
        public void EmailBody_IsTheTextBetweenTheHtmlMarkers_AndPlainTextStaysPlain()
        {
            var sender = new EmailSender(Path.GetTempPath(), false, null);

            var html = new MailBee.SmtpMail.Smtp();
            // With IsHTMLMessage set, the HTML body is only the text between the markers. The text
            // outside them is dropped, and the plain body stays empty.
            sender.BuildHtmlMessage(new Package { Subject = "Report", IsHTMLMessage = true, Message = "x {BEGIN*HTML}<b>Ann</b>{END*HTML} y" }, html);
            Assert.Equal("Report", html.Subject);
            Assert.Equal("<b>Ann</b>", html.BodyHtmlText);
            Assert.Equal(string.Empty, html.BodyPlainText);

            var plain = new MailBee.SmtpMail.Smtp();
            // Without the HTML flag, the message goes to the plain body unchanged.
            sender.BuildHtmlMessage(new Package { Subject = "Note", Message = "Plain text" }, plain);
            Assert.Equal("Plain text", plain.BodyPlainText);
            Assert.Equal(string.Empty, plain.BodyHtmlText);
        }

        [Fact]
        public void ImageFile_BecomesTheInlineBody_WhenThePackageHasNoText_OtherFilesAreAttached()
        {
            // A fixed folder: CreateDirectory does nothing if the folder exists, and the writes
            // replace earlier files.
            string folder = Path.Combine(Path.GetTempPath(), "DeliveryTests");
            Directory.CreateDirectory(folder);
            string image = Path.Combine(folder, "chart.png"), data = Path.Combine(folder, "data.csv");
            File.WriteAllBytes(image, new byte[] { 1, 2, 3 });
            File.WriteAllText(data, "a;b");
            // An empty message is the case in which an image file becomes the inline body.
            var email = new Email { EmailPackage = new Package { Message = string.Empty } };
            var files = new List<Attachment> { new Attachment { FileName = image }, new Attachment { FileName = data } };
            var mailer = new MailBee.SmtpMail.Smtp();

            // The exact parameter types pick the AddAttachments overload, which is non-public.
            var addAttachments = typeof(EmailSender).GetMethod("AddAttachments", BindingFlags.NonPublic | BindingFlags.Instance,
                null, new[] { typeof(List<Attachment>), typeof(MailBee.SmtpMail.Smtp), typeof(Email) }, null);
            Assert.True((bool)addAttachments.Invoke(new EmailSender(folder, false, null), new object[] { files, mailer, email }));

            var attachments = mailer.Message.Attachments.ToList();
            Assert.Equal(2, attachments.Count);
            // The image comes first, inline, and the HTML body refers to it by cid. The CSV file
            // follows as a normal attachment.
            Assert.True(attachments[0].IsInline);
            Assert.Contains("cid:" + attachments[0].ContentID, mailer.BodyHtmlText);
            Assert.Equal("data.csv", attachments[1].Filename);
            Assert.False(attachments[1].IsInline);
        }
    }
}
