/*
 * Runs every file operation against the stub's file store with all file features enabled. A file
 * is uploaded and then downloaded three ways: to a path, to a stream by name, and streamed in
 * parts. It is then found in the file info and in both the raw and the parsed listing, and is
 * absent after delete. Asking for a file the store lacks must fail both download and delete. The
 * application features read at connect must equal the store's AppFeat entry.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Ixnemex.Device.LeProt;
using ObbeNia.ApplicationFeatures;
using ObbeNia.LeProt;
using ObbeNia.MiroTra;
using Xunit;

namespace ObbeNiaTest.LeProt
{
    public class LeProtFileTest
    {
        /// <summary>
        /// FullBuffer together with the four file features; both tests open their session with this
        /// set.
        /// </summary>
        private const IxnemexInfoDefs.SoftFeatures Files = IxnemexInfoDefs.SoftFeatures.FullBuffer | IxnemexInfoDefs.SoftFeatures.FileUpload
            | IxnemexInfoDefs.SoftFeatures.FileDownload | IxnemexInfoDefs.SoftFeatures.FileDelete | IxnemexInfoDefs.SoftFeatures.FileList;

        [Fact]
        public void AnUploadedFileComesBackWholeIsListedAndIsGoneAfterDelete()
        {
            using var session = new LeProtSession(Files);
            var device = session.Device;
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bin");
            var name = Path.GetFileName(path);
            // 1000 bytes of (byte)(i * 31), so a dropped, repeated or misplaced chunk changes the
            // content.
            var content = Enumerable.Range(0, 1000).Select(i => (byte)(i * 31)).ToArray();
            File.WriteAllBytes(path, content);
            try
            {
                Assert.Equal(session.Stub.FileStore.Files["AppFeat"], ((DeviceApplicationFeatures)device.ApplicationFeatures).Data);

                Assert.Equal(LeProtResultStatus.Ok, device.UploadFile(path).Status);
                // The local copy is removed, so the download must recreate it under the same path
                // from the device alone.
                File.Delete(path);
                Assert.Equal(LeProtResultStatus.Ok, device.DownloadFile(path, null).Status);
                Assert.Equal(content, File.ReadAllBytes(path));
                var block = new MemoryStream();
                // This overload takes the bare name and writes into the caller's stream instead of
                // a file.
                Assert.Equal(LeProtResultStatus.Ok, device.DownloadFile(name, block, null, CancellationToken.None).Status);
                Assert.Equal(content, block.ToArray());
                // Parts of 474 bytes (two 237-byte chunks each): 474, 474, 52.
                var streamed = new MemoryStream();
                Assert.Equal(LeProtResultStatus.Ok, device.DownloadFileStream(name, streamed, 500, null, CancellationToken.None).Status);
                Assert.Equal(content, streamed.ToArray());
                // DownloadFileInfo must report the 1000 bytes that were uploaded.
                Assert.Equal((uint)content.Length, device.DownloadFileInfo(name).FileSize);
                var listing = new MemoryStream();
                Assert.Equal(LeProtResultStatus.Ok, device.DownloadFileList(listing, null, CancellationToken.None).Status);
                // The raw listing holds NUL-terminated names, so the name followed by \0 must
                // appear in it.
                Assert.Contains(name + "\0", Encoding.ASCII.GetString(listing.ToArray()));
                Assert.Contains(name, device.ListFiles("", null, CancellationToken.None));

                Assert.Equal(LeProtResultStatus.Ok, device.DeleteFile(name).Status);
                // Listing through the interface with "/" must agree with the empty-path listing
                // above: the deleted name is gone.
                Assert.DoesNotContain(name, ((ILeProtDevice)device).ListFiles("/", null, CancellationToken.None));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void AFileTheDeviceDoesNotHoldFailsToDownloadAndItsDeleteIsRefused()
        {
            using var session = new LeProtSession(Files);

            // A missing file shows up as Failed in the result Status rather than as an exception.
            Assert.Equal(LeProtResultStatus.Failed, session.Device.DownloadFile("missing.bin", new MemoryStream(), null, CancellationToken.None).Status);
            Assert.Equal(LeProtResultStatus.Failed, session.Device.DeleteFile("missing.bin").Status);
        }
    }
}
