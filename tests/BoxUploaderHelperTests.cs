/*
 * Drives BoxUploaderHelper against the file-backed Box account of the stubs. The tests check
 * stored bytes, renaming of taken names, the status and code reported for failures, token refresh,
 * cancellation, the chunked path and the part arithmetic. xUnit builds a new instance for each
 * test, so each test gets a fresh account folder from the constructor and loses it in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BoxHelper.Tests
{
    /// <summary>
    /// Each test gets its own account folder (BOX_ROOT) holding the token pair "access"/"refresh".
    /// </summary>
    public class BoxUploaderHelperTests : IDisposable
    {
        private readonly string strRoot;

        public BoxUploaderHelperTests()
        {
            // A new GUID per test keeps the stored files of one test out of another's listing.
            strRoot = Path.Combine(Path.GetTempPath(), "boxhelper-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(strRoot, "0"));
            // This pair matches the defaults of NewHelper, so the stub's session check accepts a
            // helper built without token arguments.
            File.WriteAllLines(Path.Combine(strRoot, "tokens"), new[] { "access", "refresh" });
            // The stubs read BOX_ROOT on every call, so setting it here points every client the
            // test builds at this folder.
            Environment.SetEnvironmentVariable("BOX_ROOT", strRoot);
        }

        public void Dispose()
        {
            Directory.Delete(strRoot, true);
        }

        /// <summary>
        /// A null content writes no local file, which gives the missing-file case. The local file
        /// sits beside folder "0" rather than inside it, so it never shows up as a stored item.
        /// </summary>
        private BoxUploaderHelper NewHelper(byte[] content, string name, string accessToken = "access", string refreshToken = "refresh")
        {
            string path = Path.Combine(strRoot, "local-" + Guid.NewGuid().ToString("N"));
            if (content != null)
            {
                File.WriteAllBytes(path, content);
            }
            BoxUploaderHelper helper = new BoxUploaderHelper();
            helper.boxArgs.ClientID = "id";
            helper.boxArgs.ClientSecret = "secret";
            helper.boxArgs.RedirectUrl = "http://localhost/callback";
            helper.boxArgs.AccessToken = accessToken;
            helper.boxArgs.RefreshToken = refreshToken;
            helper.boxArgs.FilePath = path;
            helper.boxArgs.OutputFileName = name;
            return helper;
        }

        private string Stored(string name)
        {
            // Folder id "0" is the root folder, so a name stored there by the helper lands at this
            // path.
            return Path.Combine(strRoot, "0", name);
        }

        [Fact]
        public void SmallFileIsStoredWithTheSameBytes()
        {
            BoxUploaderHelper helper = NewHelper(new byte[] { 1, 2, 3 }, "a.txt");
            // A read-only source still has to upload, so the helper must open the file for reading
            // only.
            File.SetAttributes(helper.boxArgs.FilePath, FileAttributes.ReadOnly);

            Assert.True(helper.CallBoxUpload());
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Stored("a.txt")));
            // A success leaves ErrorCode as an empty string rather than null.
            Assert.Equal("", helper.boxResponse.ErrorCode);
        }

        [Theory]
        [InlineData("a.txt", @"^a_\d+_\d+\.txt$")]
        [InlineData("report", @"^report_\d+_\d+$")]
        public void TakenNameIsStoredUnderTimeStampedName(string name, string pattern)
        {
            // The name is taken before the upload. The helper is then expected to store under a
            // new name of the form name_digits_digits, keeping any extension, and to leave the old
            // file's single byte untouched.
            File.WriteAllBytes(Stored(name), new byte[] { 9 });
            BoxUploaderHelper helper = NewHelper(new byte[] { 1, 2 }, name);

            Assert.True(helper.CallBoxUpload());
            Assert.Matches(pattern, helper.boxArgs.OutputFileName);
            Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(Stored(helper.boxArgs.OutputFileName)));
            Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(Stored(name)));
        }

        [Fact]
        public void MissingLocalFileIsFileNotFound()
        {
            BoxUploaderHelper helper = NewHelper(null, "a.txt");

            Assert.False(helper.CallBoxUpload());
            // No local file exists, and the test expects status "600" with code file_not_found.
            Assert.Equal("600", helper.boxResponse.ErrorStatus);
            Assert.Equal("file_not_found", helper.boxResponse.ErrorCode);
        }

        [Fact]
        public void StaleAccessTokenIsRefreshedAndFileStored()
        {
            // "stale" does not match the account's access token, but "refresh" does match its
            // refresh token. The session check therefore writes a new random pair to the tokens
            // file, and the helper has to pick that pair up.
            BoxUploaderHelper helper = NewHelper(new byte[] { 4, 5 }, "a.txt", "stale");

            Assert.True(helper.CallBoxUpload());
            Assert.True(helper.boxArgs.AccessTokenChanged);
            Assert.Equal(File.ReadAllLines(Path.Combine(strRoot, "tokens")), new[] { helper.boxArgs.AccessToken, helper.boxArgs.RefreshToken });
            Assert.Equal(new byte[] { 4, 5 }, File.ReadAllBytes(Stored("a.txt")));
            // A single file in the folder shows that the refresh led to one stored copy, not two.
            Assert.Single(Directory.GetFiles(Path.Combine(strRoot, "0")));
        }

        [Fact]
        public void PairTheAccountDoesNotHoldIsSessionExpired()
        {
            // Neither token matches the account, so the session check throws with status 401. The
            // test expects the helper to report this as 410 with code session_expired.
            BoxUploaderHelper helper = NewHelper(new byte[] { 1 }, "a.txt", "stale", "stale");

            Assert.False(helper.CallBoxUpload());
            Assert.Equal("410", helper.boxResponse.ErrorStatus);
            Assert.Equal("session_expired", helper.boxResponse.ErrorCode);
        }

        [Fact]
        public void NameTakenPastTheFirstThousandEntriesIsRefused()
        {
            foreach (int i in Enumerable.Range(0, 1000))
            {
                // The names a0000 to a0999 sort ordinally before "z.txt", so in the stub's
                // name-ordered listing "z.txt" is entry 1001.
                File.WriteAllBytes(Stored("a" + i.ToString("D4")), new byte[0]);
            }
            File.WriteAllBytes(Stored("z.txt"), new byte[] { 9 });
            BoxUploaderHelper helper = NewHelper(new byte[] { 1 }, "z.txt");

            // The upload must fail with the stub's 409 item_name_in_use from its name check,
            // instead of being renamed or overwriting the file.
            Assert.False(helper.CallBoxUpload());
            Assert.Equal("409", helper.boxResponse.ErrorStatus);
            Assert.Equal("item_name_in_use", helper.boxResponse.ErrorCode);
            Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(Stored("z.txt")));
        }

        [Fact]
        public void CancelBeforeUploadReturnsTrueAndStoresNothing()
        {
            BoxUploaderHelper helper = NewHelper(new byte[] { 1 }, "a.txt");

            // Cancelling before any upload returns true. The following CallBoxUpload then returns
            // false and stores nothing.
            Assert.True(helper.CancelCurrentTask());
            Assert.False(helper.CallBoxUpload());
            Assert.Empty(Directory.GetFiles(Path.Combine(strRoot, "0")));
        }

        [Fact]
        public void FileOverTwentyMegabytesIsStoredThroughChunkedSession()
        {
            // The file is five bytes past the helper's chunk limit. Random(7) makes the content
            // the same on every run.
            byte[] content = new byte[BoxUploaderHelper.lChunkFileLimit + 5];
            new Random(7).NextBytes(content);
            BoxUploaderHelper helper = NewHelper(content, "big.bin");

            Assert.True(helper.CallBoxUpload());
            // Only the stored bytes are checked. The stub refuses a part that starts off a
            // multiple of 8 MiB, or that is shorter without ending the file, and the commit checks
            // that the parts cover the file and its whole SHA-1, so a wrong cut would fail here.
            Assert.Equal(content, File.ReadAllBytes(Stored("big.bin")));
        }

        [Fact]
        public void PartsAreCountedAndCutByPartSize()
        {
            BoxUploaderHelper helper = new BoxUploaderHelper();
            // The count rounds up: 60 bytes in parts of 32 give two parts, the second one 28 bytes
            // long.
            Assert.Equal(1, helper.GetUploadPartsCount(32, 32));
            Assert.Equal(2, helper.GetUploadPartsCount(60, 32));
            // Assert.Throws needs the exact type, so a part size of zero must raise a plain
            // Exception rather than a DivideByZeroException.
            Assert.Throws<Exception>(() => helper.GetUploadPartsCount(60, 0));

            byte[] content = Enumerable.Range(0, 60).Select(i => (byte)i).ToArray();
            MemoryStream stream = new MemoryStream(content);
            Assert.Equal(content.Take(32), ((MemoryStream)BoxUploaderHelper.GetFilePart(stream, 32, 0)).ToArray());
            // The part at offset 32 is cut short at the end of the stream, giving bytes 32 to 59,
            // which is 28 bytes.
            Assert.Equal(content.Skip(32), ((MemoryStream)BoxUploaderHelper.GetFilePart(stream, 32, 32)).ToArray());
        }
    }
}
