// Stands in for the Box SDK (Box.V2) managers and the Box service behind them. The account lives
// in a folder on this machine, BOX_ROOT (else <temp>/box): folder id "0" is BOX_ROOT/0, and an
// open chunked upload session is BOX_ROOT/sessions/<id>, holding its parts by offset.
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Box.V2.Auth;
using Box.V2.Exceptions;
using Box.V2.Models;
using Box.V2.Utility;

namespace Box.V2
{
    internal static class BoxAccount
    {
        internal const long PartSize = 8 * 1024 * 1024;

        internal static string Root
        {
            get { return Environment.GetEnvironmentVariable("BOX_ROOT") ?? Path.Combine(Path.GetTempPath(), "box"); }
        }

        /// <summary>
        /// Checks the session, then runs the call; a failure ends up in the returned task.
        /// </summary>
        internal static Task<T> Call<T>(BoxAuth auth, Func<T> call)
        {
            try
            {
                auth.CheckSession();
                // The call runs to the end before the task is returned, so the task is always
                // already complete. The SDK's methods instead make HTTP requests to the Box
                // service.
                return Task.FromResult(call());
            }
            catch (Exception e)
            {
                return Task.FromException<T>(e);
            }
        }

        internal static BoxException Error(int status, string code, string message)
        {
            string body = JsonSerializer.Serialize(new { type = "error", status, code, message });
            return new BoxException(body, new BoxError { Code = code, Status = status.ToString(), Message = message }, status);
        }

        internal static string Folder(string id)
        {
            string path = Path.Combine(Root, id);
            if (id == "0")
            {
                Directory.CreateDirectory(path);
            }
            if (!Directory.Exists(path))
            {
                throw Error(404, "not_found", "Folder " + id + " was not found.");
            }
            return path;
        }

        /// <summary>
        /// Path of a file still to be stored; a name already in the folder is refused.
        /// </summary>
        internal static string NewFile(string folderId, string name)
        {
            string path = Path.Combine(Folder(folderId), name);
            if (File.Exists(path))
            {
                throw Error(409, "item_name_in_use", "Item with the same name already exists: " + name);
            }
            return path;
        }

        internal static BoxFile Store(string folderId, string name, byte[] bytes)
        {
            File.WriteAllBytes(NewFile(folderId, name), bytes);
            return new BoxFile { Id = folderId + "/" + name, Name = name };
        }

        internal static byte[] ReadToEnd(Stream stream)
        {
            MemoryStream copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }
}

namespace Box.V2.Managers
{
    public class BoxFoldersManager
    {
        private readonly BoxAuth auth;

        internal BoxFoldersManager(BoxAuth auth)
        {
            this.auth = auth;
        }

        /// <summary>
        /// The folder's files ordered by name, at most limit of them.
        /// </summary>
        public Task<BoxCollection<BoxItem>> GetFolderItemsAsync(string id, int limit)
        {
            // Only files are listed, since Directory.GetFiles skips subfolders, whereas the Box
            // API also returns folders among a folder's items.
            return BoxAccount.Call(auth, () => new BoxCollection<BoxItem>
            {
                Entries = Directory.GetFiles(BoxAccount.Folder(id)).Select(Path.GetFileName)
                    .OrderBy(name => name, StringComparer.Ordinal).Take(limit)
                    .Select(name => (BoxItem)new BoxFile { Id = id + "/" + name, Name = name }).ToList()
            });
        }
    }

    public class BoxFilesManager
    {
        private readonly BoxAuth auth;

        internal BoxFilesManager(BoxAuth auth)
        {
            this.auth = auth;
        }

        public Task<BoxFile> UploadAsync(BoxFileRequest request, Stream stream)
        {
            return BoxAccount.Call(auth, () => BoxAccount.Store(request.Parent.Id, request.Name, BoxAccount.ReadToEnd(stream)));
        }

        public Task<BoxFileUploadSession> CreateUploadSessionAsync(BoxFileUploadSessionRequest request)
        {
            return BoxAccount.Call(auth, () =>
            {
                BoxAccount.NewFile(request.FolderId, request.FileName);
                string dir = Path.Combine(BoxAccount.Root, "sessions", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                File.WriteAllLines(Path.Combine(dir, "session"), new[] { request.FolderId, request.FileName, request.FileSize.ToString() });
                return new BoxFileUploadSession
                {
                    PartSize = BoxAccount.PartSize.ToString(),
                    SessionEndpoints = new BoxSessionEndpoint
                    {
                        UploadPart = new Uri(Path.Combine(dir, "part")).AbsoluteUri,
                        Commit = new Uri(Path.Combine(dir, "commit")).AbsoluteUri
                    }
                };
            });
        }

        /// <summary>
        /// Keeps one part: its SHA-1 must match its bytes (else 412), and it must start at a
        /// multiple of the part size and be that long, unless it ends the file (else 416).
        /// </summary>
        public Task<BoxUploadPartResponse> UploadPartAsync(Uri uri, string sha, long offset, long fileSize, Stream stream)
        {
            return BoxAccount.Call(auth, () =>
            {
                string dir = SessionFolder(uri);
                long size = long.Parse(File.ReadAllLines(Path.Combine(dir, "session"))[2]);
                byte[] bytes = BoxAccount.ReadToEnd(stream);
                if (sha != Helper.GetSha1Hash(new MemoryStream(bytes)))
                {
                    throw BoxAccount.Error(412, "sha1_mismatch", "The digest does not match the part's bytes.");
                }
                long end = offset + bytes.Length;
                if (fileSize != size || offset % BoxAccount.PartSize != 0 || end > size || (bytes.Length != BoxAccount.PartSize && end != size))
                {
                    throw BoxAccount.Error(416, "range_not_satisfiable", "The part's range does not fit the session.");
                }
                File.WriteAllBytes(Path.Combine(dir, offset.ToString()), bytes);
                return new BoxUploadPartResponse { Part = new BoxSessionPartInfo { Offset = offset } };
            });
        }

        /// <summary>
        /// Joins the listed parts in offset order into the file; they must cover it without gaps
        /// and the whole file's SHA-1 must equal sha.
        /// </summary>
        public Task<BoxFile> CommitSessionAsync(Uri uri, string sha, BoxSessionParts parts)
        {
            return BoxAccount.Call(auth, () =>
            {
                string dir = SessionFolder(uri);
                string[] session = File.ReadAllLines(Path.Combine(dir, "session"));
                MemoryStream file = new MemoryStream();
                foreach (BoxSessionPartInfo part in parts.Parts.OrderBy(part => part.Offset))
                {
                    string path = Path.Combine(dir, part.Offset.ToString());
                    if (part.Offset != file.Length || !File.Exists(path))
                    {
                        break;
                    }
                    file.Write(File.ReadAllBytes(path));
                }
                if (file.Length != long.Parse(session[2]))
                {
                    throw BoxAccount.Error(400, "parts_mismatch", "The parts do not cover the file.");
                }
                file.Position = 0;
                if (sha != Helper.GetSha1Hash(file))
                {
                    throw BoxAccount.Error(412, "sha1_mismatch", "The digest does not match the file's bytes.");
                }
                BoxFile stored = BoxAccount.Store(session[0], session[1], file.ToArray());
                Directory.Delete(dir, true);
                return stored;
            });
        }

        private static string SessionFolder(Uri uri)
        {
            string dir = Path.GetDirectoryName(uri.LocalPath);
            if (!File.Exists(Path.Combine(dir, "session")))
            {
                throw BoxAccount.Error(404, "not_found", "The upload session was not found.");
            }
            return dir;
        }
    }
}
