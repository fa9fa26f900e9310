using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Box.V2;
using Box.V2.Auth;
using Box.V2.Config;
using Box.V2.Models;
using Box.V2.Utility;
using System.Threading;

namespace BoxHelper
{
    public class BoxUploaderHelper
    {
        private bool bResult; // return type for exceute methods true means sucuess and false will be a failuer
        public const long lChunkFileLimit = 20 * 1024 * 1024; //20MB 
        public BoxArguments boxArgs; // accept box arguments.
        public BoxUploadResponse boxResponse; // Stores error message and status.
        private CancellationToken cancelToken; //Used for CancleToken implementations.
        private CancellationTokenSource source; //Used for CancleToken implementations.
        private Task<BoxFile> boxFileTask; //Used for CancleToken implementations.
        private bool bIsSessionExpired; //If session expired this flag will be true.
        private bool bIsUploadRestarted; //If the upload was run again after a token refresh this flag will be true.
        
        public BoxUploaderHelper()
        {
            boxArgs = new BoxArguments();
            boxResponse = new BoxUploadResponse();
            source = new CancellationTokenSource();
            cancelToken = source.Token;
            bIsSessionExpired = false;
        }

        /// <summary>
        /// Use this method to cancle current BoxUploaderHelper task.
        /// </summary>
        /// <returns></returns>
        public bool CancelCurrentTask()
        {
            // The token is only checked before an upload starts, so cancelling does not stop a
            // request already under way.
            source.Cancel();
            if (boxFileTask != null && boxFileTask.IsCompleted)
                boxFileTask.Dispose();
            return true;
        }

        /// <summary>
        /// This method will be called for uploading file in both session refresh and normal upload.
        /// </summary>
        /// <returns>return false if file is not uploaded if session expired. sucess for successfully uploaded file</returns>
        public bool CallBoxUpload()
        {
            Uri redirecturi = new Uri(boxArgs.RedirectUrl);
            IBoxConfig config = new BoxConfig(boxArgs.ClientID, boxArgs.ClientSecret, redirecturi);
            // Token lifetime is given as 3600 seconds here regardless of the real remaining
            // lifetime; expiry is left to the client's refresh handling.
            OAuthSession session = new OAuthSession(boxArgs.AccessToken, boxArgs.RefreshToken, 3600, "bearer");
            var client = new BoxClient(config, session);
            // Both handlers are attached to each new client, so every recursive call from the
            // authenticated handler builds its own client with its own subscriptions.
            client.Auth.SessionAuthenticated += Auth_SessionAuthenticated;
            client.Auth.SessionInvalidated += Auth_SessionInvalidated;

            try
            {
                // Only the first 1000 entries of the root folder are searched, so a same-name file
                // beyond that is not detected and no timestamp is added.
                Task<string> fileId = GetFileId("0", boxArgs.OutputFileName, client);
                fileId.Wait();
                // The refreshed session's handler has already run the whole upload.
                if (bIsUploadRestarted)
                    return bResult;
                string strFileId = fileId.Result;
                if (strFileId != null)
                {
                    DateTime currentTime = DateTime.Now;
                    // Parts are zero-padded, so 5 March 2024 at 09:07:03 gives "05032024_090703".
                    string currentDateTime = currentTime.Day.ToString("D2") + currentTime.Month.ToString("D2") + currentTime.Year.ToString() + "_"
                                              + currentTime.Hour.ToString("D2") + currentTime.Minute.ToString("D2") + currentTime.Second.ToString("D2");
                    // Without an extension the whole name is kept and the suffix is appended, e.g.
                    // "report" becomes "report_05032024_090703"; with one, "a.txt" becomes
                    // "a_05032024_090703.txt".
                    int iExtIndex = boxArgs.OutputFileName.LastIndexOf(".");
                    if (iExtIndex < 0)
                        iExtIndex = boxArgs.OutputFileName.Length;
                    string strFileExt = boxArgs.OutputFileName.Substring(iExtIndex);
                    string strFileName = boxArgs.OutputFileName.Remove(iExtIndex);
                    boxArgs.OutputFileName = strFileName + "_" + currentDateTime + strFileExt;
                }
                    FileInfo fileInfo = new FileInfo(boxArgs.FilePath);
                    // Files strictly larger than 20 MB use a chunked upload session; exactly 20 MB
                    // or less goes in one request.
                    if (fileInfo.Length > lChunkFileLimit)
                    {
                        ExecuteChunkUpload(client, cancelToken).Wait();
                        return bResult;
                    }
                    else
                    {
                        ExceuteNonChunkUpload(client, cancelToken).Wait();
                        return bResult;
                    }
            }
            catch(Exception e)
            {
                if (!bIsSessionExpired)
                {
                    boxResponse.ErrorStatus = "600";
                    boxResponse.ErrorMessage = e.Message;
                    boxResponse.ErrorCode = "file_not_found";
                }
            }
            return bResult;
        }

        /// <summary>
        /// BoxClient Auth Session Invalidated event. This event will be called when session get expired.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Auth_SessionInvalidated(object sender, EventArgs e)
        {
            // Recorded so the generic catch blocks do not overwrite this session_expired error
            // with a generic one.
            bIsSessionExpired = true;
            boxResponse.ErrorStatus = "410";
            boxResponse.ErrorMessage = "The upload session associated with the given upload session ID has expired and can no longer be accessed.";
            boxResponse.ErrorCode = "session_expired";
        }

        /// <summary>
        /// BoxClient Auth Session Authenticated event. This event will be called when session get initilized or refreshed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Auth_SessionAuthenticated(object sender, SessionAuthenticatedEventArgs e)
        {
            // Stores the refreshed pair so the retry and the caller both use it.
            boxArgs.AccessToken = e.Session.AccessToken;
            boxArgs.RefreshToken = e.Session.RefreshToken;
            boxArgs.AccessTokenChanged = true;
            // Restarts the whole upload with the new tokens; the outcome lands in bResult and
            // boxResponse shared with the outer call, which then returns it.
            CallBoxUpload();
            bIsUploadRestarted = true;
        }

        /// <summary>
        /// Executes the chunk upload for large files.
        /// </summary>
        /// <param name="client"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task ExecuteChunkUpload(BoxClient client,CancellationToken token)
        {
            if (!token.IsCancellationRequested)
            {
                await ChunkedUpload(client);
            }
        }

        /// <summary>
        /// This method will call box apis for uploading large files.
        /// </summary>
        /// <param name="client">Box API client</param>
        /// <returns></returns>
        private async Task ChunkedUpload(BoxClient client)
        {
            try
            {
                using (FileStream stream = new FileStream(boxArgs.FilePath, FileMode.Open, FileAccess.Read))
                {
                    FileInfo info = new FileInfo(boxArgs.FilePath);
                    long fileSize = info.Length;
                    BoxFileUploadSessionRequest request = new BoxFileUploadSessionRequest()
                    {
                        FolderId = "0",
                        FileName = boxArgs.OutputFileName,
                        FileSize = fileSize
                    };


                    BoxFileUploadSession session = await client.FilesManager.CreateUploadSessionAsync(request);

                    Uri uploadPartsUri = new Uri(session.SessionEndpoints.UploadPart);
                    Uri commitUri = new Uri(session.SessionEndpoints.Commit);

                    long partSize;
                    // If the part size fails to parse it stays 0, and GetUploadPartsCount then
                    // throws.
                    long.TryParse(session.PartSize, out partSize);
                    //get number of chunks to be uploaded
                    int numberOfParts = GetUploadPartsCount(fileSize, partSize);

                    //upload chunks
                    List<BoxUploadPartResponse> uploadResponse =
                        UploadPartsInSession(uploadPartsUri, numberOfParts, partSize, stream, fileSize, client);
                    // A failed part has recorded its error; the session is not committed.
                    if (uploadResponse.Count < numberOfParts)
                        return;

                    //commit session to Box API
                    List<BoxSessionPartInfo> partsInSession = new List<BoxSessionPartInfo>();
                    foreach (var part in uploadResponse)
                    {
                        partsInSession.Add(part.Part);
                    }

                    BoxSessionParts session_parts = new BoxSessionParts()
                    {
                        Parts = partsInSession
                    };

                    // The whole file is hashed from its start for the commit.
                    stream.Position = 0;
                    BoxFile file = await client.FilesManager.CommitSessionAsync(commitUri, Helper.GetSha1Hash(stream), session_parts);
                    // Success is only flagged when the id is not the empty string; any earlier
                    // exception leaves bResult unchanged.
                    if ("" != file.Id)
                    {
                        bResult = true;
                    }

                }
            }
            catch (Box.V2.Exceptions.BoxConflictException<BoxUploaderHelper> e)
            {
                if (e != null)
                {
                    boxResponse.ErrorStatus = e.StatusCode.ToString();
                    boxResponse.ErrorCode = "error_occured";
                    boxResponse.ErrorMessage = e.Message;
                }
            }
            catch (Box.V2.Exceptions.BoxPreflightCheckConflictException<BoxUploaderHelper> e)
            {
                if (e != null)
                {
                    boxResponse.ErrorStatus = e.StatusCode.ToString();
                    boxResponse.ErrorCode = "error_occured";
                    boxResponse.ErrorMessage = e.Message;
                }
            }
            catch (Box.V2.Exceptions.BoxSessionInvalidatedException e)
            {
                if (e != null)
                {
                    BoxError error = e.Error;
                    if (error != null)
                    {
                        boxResponse.ErrorCode = error.Code;
                        boxResponse.ErrorStatus = error.Status;
                        boxResponse.ErrorMessage = e.Message;
                    }
                }
            }
            catch (Box.V2.Exceptions.BoxException e)
            {
                if (e != null)
                {
                    BoxError error = e.Error;
                    boxResponse.ErrorCode = error?.Code ?? "error_occured";
                    boxResponse.ErrorStatus = error?.Status ?? e.StatusCode.ToString();
                    boxResponse.ErrorMessage = error?.Message ?? e.Message;
                }
            }
            catch (Exception e)
            {
                Exception innerException = e.InnerException;
                if (innerException != null)
                {
                    // A message beginning with "{" is taken as a JSON error body, and the inner
                    // exception is cast to BoxException to read it.
                    if (innerException.Message.StartsWith("{"))
                    {
                        BoxError error = ((Box.V2.Exceptions.BoxException)innerException).Error;
                        if (error != null)
                        {
                            boxResponse.ErrorCode = error.Code;
                            boxResponse.ErrorStatus = error.Status;
                            boxResponse.ErrorMessage = error.Message;
                        }
                    }
                    else if (!bIsSessionExpired)
                    {
                        boxResponse.ErrorCode = "error_occured";
                        boxResponse.ErrorStatus = "600";
                        boxResponse.ErrorMessage = e.Message;
                    }
                }
                else
                {
                    boxResponse.ErrorStatus = "600";
                    boxResponse.ErrorMessage = e.Message;
                    boxResponse.ErrorCode = "file_not_found";
                }

            }
        }

        /// <summary>
        /// Uploads the file parts in the upload session.
        /// </summary>
        /// <param name="uploadPartsUri">Upload part Url</param>
        /// <param name="numberOfParts">Number of parts</param>
        /// <param name="partSize">chunk size</param>
        /// <param name="stream">File stream</param>
        /// <param name="fileSize">Total file size</param>
        /// <param name="client">Box Api Client</param>
        /// <returns></returns>
        private List<BoxUploadPartResponse> UploadPartsInSession(Uri uploadPartsUri, int numberOfParts, long partSize, Stream stream, long fileSize, BoxClient client)
        {
            List<BoxUploadPartResponse> boxUploadResponse = new List<BoxUploadPartResponse>();

            try
            {
                // Parts are uploaded one by one in order; each offset is partSize times its index.
                for (int i = 0; i < numberOfParts; i++)
                {
                    long partOffset = partSize * i;
                    Stream fileStreamPart = GetFilePart(stream, partSize, partOffset);

                    //generate hash for file part, from its start
                    fileStreamPart.Position = 0;
                    string content_sha = Helper.GetSha1Hash(fileStreamPart);

                    //required as stream used once for sha calculation, position becomes 0
                    fileStreamPart.Position = 0;

                    // Blocking here means any failure arrives wrapped in AggregateException and
                    // falls to the generic catch.
                    Task<BoxUploadPartResponse> response = client.FilesManager.UploadPartAsync(uploadPartsUri, content_sha, partOffset, fileSize, fileStreamPart);
                    response.Wait();
                    boxUploadResponse.Add(response.Result);
                }
            }
            catch (Box.V2.Exceptions.BoxConflictException<BoxUploaderHelper> e)
            {
                if (e != null)
                {
                    boxResponse.ErrorStatus = e.StatusCode.ToString();
                    boxResponse.ErrorCode = "box_confilct_exception";
                    boxResponse.ErrorMessage = e.Message;
                }
            }
            catch (Box.V2.Exceptions.BoxPreflightCheckConflictException<BoxFile> e)
            {
                if (e != null)
                {
                    BoxError error = e.Error;
                    if (error != null)
                    {
                        boxResponse.ErrorCode = e.StatusCode.ToString();
                        boxResponse.ErrorStatus = error.Status;
                        boxResponse.ErrorMessage = e.Message;
                    }
                }
            }
            catch (Box.V2.Exceptions.BoxSessionInvalidatedException e)
            {
                if (e != null)
                {
                    BoxError error = e.Error;
                    if (error != null)
                    {
                        boxResponse.ErrorStatus = e.StatusCode.ToString();
                        boxResponse.ErrorCode = error.Code;
                        boxResponse.ErrorMessage = e.Message;
                    }
                }
            }
            catch (Box.V2.Exceptions.BoxException e)
            {
                Exception innerException = e.InnerException;
                if (innerException != null)
                {
                    if (innerException.Message.StartsWith("{"))
                    {
                        BoxError error = ((Box.V2.Exceptions.BoxException)innerException).Error;
                        if (error != null)
                        {
                            boxResponse.ErrorCode = error.Code;
                            boxResponse.ErrorStatus = error.Status;
                            boxResponse.ErrorMessage = error.Message;
                        }
                    }
                    else
                    {
                        boxResponse.ErrorCode = "error_occured";
                        boxResponse.ErrorStatus = "600";
                        boxResponse.ErrorMessage = e.Message;
                    }
                }
            }catch(TaskCanceledException e)
            {
                boxResponse.ErrorCode = e.Source;
                boxResponse.ErrorMessage = e.Message;
            }
            catch (Exception e)
            {
                boxResponse.ErrorCode = "600";
                boxResponse.ErrorMessage = e.Message;
            }
            // On an error the list holds only the parts uploaded so far, and they are not committed.
            return boxUploadResponse;
        }

        /// <summary>
        /// Method used for getting the file id for respective upload.
        /// </summary>
        /// <param name="folderId">Folder Id of the respective upload</param>
        /// <param name="fileName">File name of the respective upload</param>
        /// <param name="client">Box Api Client</param>
        /// <returns></returns>
        private async Task<string> GetFileId(string folderId, string fileName, BoxClient client)
        {
            var folder= await client.FoldersManager.GetFolderItemsAsync(folderId, 1000);
            var file =  folder.Entries.FirstOrDefault(item => item.Name == fileName);

            return file?.Id;
        }

        /// <summary>
        /// Returns number of chunks for a file.
        /// </summary>
        /// <param name="totalSize">Total file size</param>
        /// <param name="partSize">Part size</param>
        /// <returns></returns>
        public int GetUploadPartsCount(long totalSize, long partSize)
        {
            // A zero part size would divide by zero below.
            if (partSize == 0)
            {
                throw new Exception("Part Size cannot be 0");
            }

            int numberOfParts = 1;

            // Equal sizes give exactly one part. Otherwise division rounds up: 60 bytes with
            // 32-byte parts gives 1 plus 1 for the remainder, so 2.
            if (partSize != totalSize)
            {
                numberOfParts = Convert.ToInt32(totalSize / partSize);
                if (totalSize % partSize != 0)
                    numberOfParts++;
            }

            return numberOfParts;
        }

        /// <summary>
        /// Returns specified file part for large file.
        /// </summary>
        /// <param name="stream">File stream</param>
        /// <param name="partSize">File part size</param>
        /// <param name="partOffset">Offset</param>
        /// <returns></returns>
        public static Stream GetFilePart(Stream stream, long partSize, long partOffset)
        {
            // Reads in 4096-byte blocks and copies them into a new in-memory stream, so each part
            // is fully buffered in memory.
            var buffer = new byte[4096];
            int bytesRead = 0;

            // Moves the shared file stream, so parts must not be read concurrently from it.
            stream.Position = partOffset;
            MemoryStream ms = new MemoryStream();

            do
            {
                //not reading more than 4096 bytes at once
                bytesRead = stream.Read(buffer, 0, buffer.Length);

                //more than 0 bytes read from file
                if (bytesRead > 0)
                {
                    long count = bytesRead;
                    bool trim = false;

                    //upload MemoryStream size combined with current bytes read more than upload partsize
                    if (ms.Length + bytesRead >= partSize)
                    {
                        // Takes only the bytes still needed to fill the part; the rest of the
                        // block is dropped and reread at the next offset.
                        count = (partSize - ms.Length);//file size remaining
                        trim = true;
                    }

                    //write i bytes to MemoryStream from the big filestream read
                    ms.Write(buffer, 0, Convert.ToInt32(count));

                    //trim required is a file is to be uploaded fully
                    //e.g. consider file size = 60, part size = 32 then files parts will have sizes 32,28
                    //MemoryStream positon after reading 33 bytes will be 32 as write of i bytes would have happened to make it 32.
                    //return now since file is read fully
                    if (trim)
                        break;
                }

            } while (bytesRead > 0);

            // Returned at its end position; the caller must rewind before reading.
            return ms;
        }

        public async Task ExceuteNonChunkUpload(BoxClient client, CancellationToken cancelToken)
        {
            try
            {
                if (!cancelToken.IsCancellationRequested)
                {
                    using (FileStream stream = new FileStream(boxArgs.FilePath, FileMode.Open, FileAccess.Read))
                    {
                        var filerequest = new BoxFileRequest
                        {
                            Name = boxArgs.OutputFileName,
                            Parent = new BoxRequestEntity { Id = "0" }
                        };
                        // Kept in a field so CancelCurrentTask can dispose it once it has completed;
                        // before a non-chunked upload starts the field is null and nothing is disposed.
                        boxFileTask= client.FilesManager.UploadAsync(filerequest, stream);
                        boxFileTask.Wait();
                        BoxFile file = boxFileTask.Result;
                        if ( "" != file.Id)
                        {
                            bResult = true;
                        }
                    }
                }
            }
            catch (Box.V2.Exceptions.BoxConflictException<BoxUploaderHelper> e)
            {
                if (e != null)
                {
                    boxResponse.ErrorCode = e.StatusCode.ToString();
                    boxResponse.ErrorMessage = e.Message;
                }
            }
            catch (Box.V2.Exceptions.BoxConflictException<Box.V2.Exceptions.BoxException> e)
            {
                if (e != null)
                {
                    boxResponse.ErrorCode = e.StatusCode.ToString();
                    boxResponse.ErrorMessage = e.Message;
                }
            }
            catch (Box.V2.Exceptions.BoxSessionInvalidatedException e)
            {
                if (e != null)
                {
                    boxResponse.ErrorCode = e.StatusCode.ToString();
                    boxResponse.ErrorMessage = e.Message;
                }
            }
            catch (Box.V2.Exceptions.BoxException e)
            {
                if (e != null)
                {
                    BoxError error = e.Error;
                    boxResponse.ErrorCode = error?.Code ?? "error_occured";
                    boxResponse.ErrorStatus = error?.Status ?? e.StatusCode.ToString();
                    boxResponse.ErrorMessage = error?.Message ?? e.Message;
                }
            }
            catch (Exception e)
            {
                Exception innerException = e.InnerException;
                if (innerException != null)
                {
                    if (innerException.Message.StartsWith("{"))
                    {
                        BoxError error = ((Box.V2.Exceptions.BoxException)innerException).Error;
                        if (error != null)
                        {
                            boxResponse.ErrorCode = error.Code;
                            boxResponse.ErrorStatus = error.Status;
                            boxResponse.ErrorMessage = error.Message;
                        }
                    }
                    else if (!bIsSessionExpired)
                    {
                        boxResponse.ErrorCode = "error_occured";
                        boxResponse.ErrorStatus = "600";
                        boxResponse.ErrorMessage = e.Message;
                    }
                }
                else
                {
                    boxResponse.ErrorStatus = "600";
                    boxResponse.ErrorMessage = e.Message;
                    boxResponse.ErrorCode = "file_not_found";
                }
            }
        }
    }
}
