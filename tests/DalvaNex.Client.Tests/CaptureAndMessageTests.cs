/*
 * Walks job J1001's capture fields and the message screens by sending text commands to an
 * AppSession, then checks either the screen text it returns or what the server's Store holds after
 * a sync. OpenCapture brings a new session to the Capture page. Png and QrPng write image files to
 * the temp folder for the photo and scan commands. Uploaded saves, syncs and decodes the picture
 * the server received. Each test builds its own session and disposes it with using, so no app
 * state carries from one test to the next.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using SkiaSharp;
using Xunit;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;

namespace DalvaNex.Client.Tests
{
    /// <summary>
    /// Capture fields of the Inspection job's Capture page, and the messages, walked on the Host's screen against the server.
    /// </summary>
    public class CaptureAndMessageTests
    {
        /// <summary>Signs in and opens J1001 on its Capture page.</summary>
        private static AppSession OpenCapture()
        {
            var app = new AppSession();
            app.SignInToJobList();
            // The first page's number entry is filled in before Next, and the item numbers tapped
            // in the tests below are those of the Capture page this leads to.
            app.Do("tap J1001", "type \"No number entered\" 3", "tap Next");
            return app;
        }

        /// <summary>A PNG file of the picture draw paints on a white w x h canvas.</summary>
        private static string Png(int w, int h, Action<SKCanvas> draw)
        {
            using var bitmap = new SKBitmap(w, h);
            using (var canvas = new SKCanvas(bitmap))
            {
                // Clearing to white first means every pixel that draw leaves alone reads as white,
                // which the drawing test relies on when it passes an empty draw; the using block
                // ends the canvas before the bitmap is encoded.
                canvas.Clear(SKColors.White);
                draw(canvas);
            }
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(file, data.ToArray());
            return file;
        }

        /// <summary>A PNG of a QR code holding text, drawn by ZXing.Net.</summary>
        private static string QrPng(string text)
        {
            // Asks for a 200 x 200 code, but the canvas is then sized from the returned PixelData
            // rather than from these numbers, so the QR fills the PNG exactly.
            var writer = new BarcodeWriterPixelData { Format = BarcodeFormat.QR_CODE, Options = new EncodingOptions { Width = 200, Height = 200 } };
            PixelData pixels = writer.Write(text);
            return Png(pixels.Width, pixels.Height, canvas =>
            {
                // PixelData holds 4 bytes per pixel in BGRA order, so the bitmap is made Bgra8888
                // at the same size and Marshal.Copy moves Pixels.Length bytes, that is Width x
                // Height x 4, into its pixel memory in one run.
                using var qr = new SKBitmap(new SKImageInfo(pixels.Width, pixels.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
                Marshal.Copy(pixels.Pixels, 0, qr.GetPixels(), pixels.Pixels.Length);
                canvas.DrawBitmap(qr, 0, 0);
            });
        }

        /// <summary>Saves and closes the job, syncs, and decodes the picture the server then holds for the field.</summary>
        private static SKBitmap Uploaded(AppSession app, int pageFieldId)
        {
            // icon-F04E6 is the same sync tap that JobListTests names Sync.
            app.Do("tap Save and close", "tap icon-F04E6");
            // Single fails the test unless exactly one binary for job 1001 and this field reached
            // the server.
            return SKBitmap.Decode(app.Store.Binaries.Single(b => b.JobMasterId == 1001 && b.PageFieldId == pageFieldId).Bytes);
        }

        [Fact]
        public void SignatureStrokesAreSavedAsPictureAndUploaded()
        {
            using var app = OpenCapture();
            Assert.Contains("== Signature ==", app.Do("tap 5"));
            var form = app.Do("touch 1 10,10 50,50 90,20", "tap Save");
            Assert.Contains("4. [tap] [image]", form);
            app.Do("tap Save and close", "tap icon-F04E6");
            var binary = app.Store.Binaries.Single(b => b.JobMasterId == 1001 && b.PageFieldId == 201);
            // SKCodec reads the format from the bytes' header, so the stored signature must be
            // JPEG data.
            Assert.Equal(SKEncodedImageFormat.Jpeg, SKCodec.Create(new MemoryStream(binary.Bytes)).EncodedFormat);
        }

        [Fact]
        public void SignatureReopenedAndAddedToKeepsItsStrokesInPlace()
        {
            using var app = OpenCapture();
            // After reopening the signature through item 4, which the first save turned into a
            // picture, the second path is drawn as the first shifted by 90 on both axes (100 - 10
            // = 90 each way).
            app.Do("tap 5", "touch 1 10,10 50,50 90,20", "tap Save", "tap 4", "touch 1 100,100 150,150 190,120", "tap Save", "tap Save and close", "tap icon-F04E6");
            JsonNode pad;
            lock (app.Store)
            {
                // JobDetails is itself a JSON string, and field 201's FieldValue is another, so
                // each is parsed in turn while the lock holds the Store still.
                var details = JsonNode.Parse((string)app.Store.Find("Jobs", 1001).O["JobDetails"])["FieldDetails"].AsArray();
                pad = JsonNode.Parse((string)details.First(f => (int)f["PageFieldId"] == 201)["FieldValue"]);
            }
            JsonNode first = pad["Points"][0][0], added = pad["Points"][1][0];
            // Offsets of exactly 90 and 90 between the first points of the two paths show that the
            // earlier path kept its place and scale when the pad was reopened.
            Assert.Equal((90.0, 90.0), ((double)added["X"] - (double)first["X"], (double)added["Y"] - (double)first["Y"]));
        }

        [Fact]
        public void SignatureIsKeptUntilTheDeleteIsConfirmed()
        {
            using var app = OpenCapture();
            app.Do("tap 5", "touch 1 10,10 50,50 90,20", "tap Save");
            Assert.Contains("Delete this signature?", app.Do("tap 6"));
            // the delete link shows only while the signature is held
            Assert.Contains("6. [tap] icon-F01B4", app.Do("answer No"));
            Assert.Contains("6. Customer signature", app.Do("tap 6", "answer Yes"));
        }

        [Fact]
        public void QrCodeScannedIntoTheField()
        {
            using var app = OpenCapture();
            // ZXingScannerView.Feed raises OnScanResult only while IsScanning is true, so the
            // scanner must show as scanning before the code image is fed.
            Assert.Contains("[scanner] scanning", app.Do("tap icon-F0432"));
            Assert.Contains("[tap] POLE-P-001", app.Do("scan " + QrPng("POLE-P-001")));
        }

        [Fact]
        public void NfcTagReadIntoTheField()
        {
            using var app = OpenCapture();
            app.Do("tap icon-F0003");
            Assert.Contains("[tap] TAG-42", app.Do("tag TAG-42"));
        }

        [Fact]
        public void PhotoTakenReplacesThePictureAndIsUploaded()
        {
            using var app = OpenCapture();
            app.Do("photo " + Png(64, 48, c => c.Clear(SKColors.Blue)), "tap icon-F0100");
            using var picture = Uploaded(app, 202);
            Assert.Equal(64, picture.Width);
            // The centre pixel (32,24) is checked against wide margins, blue above 200 and red
            // below 50, rather than exact values.
            Assert.True(picture.GetPixel(32, 24).Blue > 200 && picture.GetPixel(32, 24).Red < 50);
        }

        [Fact]
        public void DrawingOverThePictureIsSavedIntoIt()
        {
            using var app = OpenCapture();
            // The empty draw leaves the fed PNG all white, so on the later check any painted pixel
            // stands out by its low Green value.
            app.Do("photo " + Png(64, 48, c => { }), "tap icon-F02E9");
            Assert.Contains("== Draw on picture ==", app.Do("tap 10"));
            // The path runs well past the 64 x 48 picture, out to 300 on both axes, before it ends
            // at (5,300).
            app.Do("touch 1 5,5 300,300 5,300", "tap Save");
            using var picture = Uploaded(app, 202);
            Assert.Equal(64, picture.Width);
            // the stroke reaches its last point (5,300), at the picture's left edge
            Assert.True(picture.GetPixel(2, 10).Green < 128);
        }

        [Fact]
        public void PictureOpensForPanAndZoom()
        {
            using var app = OpenCapture();
            Assert.Contains("1. [image]", app.Do("tap 7"));
            Assert.Contains("[image] zoomed 2x, moved 50,-20", app.Do("pinch image 2", "pan image 50,-20"));
            Assert.Contains("7. [tap] [image]", app.Do("tap Close"));
        }

        [Fact]
        public void AttachedDocumentIsPreviewed()
        {
            using var app = new AppSession();
            var plan = File.ReadAllBytes(Png(30, 20, c => c.Clear(SKColors.Gray)));
            // The document binary for field 207 of job 1001 is put on the server before sign-in.
            app.Store.Binaries.Add(new Server.Binary { Id = 5, JobMasterId = 1001, PageFieldId = 207, Bytes = plan });
            app.SignInToJobList();
            app.Do("tap J1001", "type \"No number entered\" 3", "tap Next");
            // The preview line must name the type and the exact byte count of the file,
            // plan.Length.
            Assert.Contains($"[document PNG, {plan.Length} bytes]", app.Do("tap 28"));
        }

        [Fact]
        public void LinkOpensInTheInAppBrowser()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            Assert.Contains("[web] https://example.com/safety-manual", app.Do("tap J1001", "tap Safety manual"));
        }

        [Fact]
        public void MessageLinkOpensInTheBrowserUnderTheMessagesTitle()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            Assert.Contains("== South yard closed ==\n1. [web] https://example.com/notices/yard",
                app.Do("tap icon-F06CF", "tap South yard closed", "tap https://example.com/notices/yard"));
        }

        [Fact]
        public void MessagesAreListedSearchedAndRefreshed()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            var list = app.Do("tap icon-F06CF");
            Assert.Contains("[row] Welcome", list);
            Assert.Contains("[row] South yard closed", list);
            var found = app.Do("type \"Search messages\" storm");
            Assert.Contains("[row] Storm warning", found);
            Assert.DoesNotContain("Welcome", found);
            // Message 4 is added on the server after the list has loaded. icon-F0156 clears the
            // search, as the job search test also shows, and the sync tap then brings in the new
            // row.
            app.Store.Change("Messages", Server.Store.Obj(("MessageId", 4), ("Title", "Depot open late"), ("MessageBody", "Until 20:00."),
                ("MessageContentTypeId", 1), ("MessagePriorityId", 1), ("CreatedTime", "2025-06-02T07:00:00")));
            Assert.Contains("[row] Depot open late", app.Do("tap icon-F0156", "tap icon-F04E6"));
        }

        [Fact]
        public void MessageReadIsReceiptedOnSyncAndThenDeleted()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            app.Do("tap icon-F06CF");
            Assert.Contains("Sync runs every minute.", app.Do("tap Welcome"));
            app.Do("tap Close", "tap icon-F04E6");
            // Receipts is keyed by a pair, and after the sync the entry for (1, 1) must hold 2.
            Assert.Equal(2, app.Store.Receipts[(1, 1)]);
            Assert.DoesNotContain("Welcome", app.Do("tap 10", "answer Yes"));
        }

        [Fact]
        public void UnreadMessageCannotBeDeleted()
        {
            using var app = new AppSession();
            app.SignInToJobList();
            // Item 6 is refused for the unread message, and after OK the row is still listed.
            Assert.Contains("Read this message before deleting it.", app.Do("tap icon-F06CF", "tap 6"));
            Assert.Contains("[row] South yard closed", app.Do("answer OK"));
        }
    }
}
