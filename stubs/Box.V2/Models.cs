// Stands in for the Box SDK (Box.V2): the request and response models, the errors of the Box
// service, and the SHA-1 helper that the uploader calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Box.V2.Models;

namespace Box.V2.Models
{
    public class BoxItem
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }

    public class BoxFile : BoxItem
    {
    }

    public class BoxCollection<T>
    {
        public List<T> Entries { get; set; }
    }

    public class BoxRequestEntity
    {
        public string Id { get; set; }
    }

    public class BoxFileRequest
    {
        public string Name { get; set; }

        public BoxRequestEntity Parent { get; set; }
    }

    public class BoxFileUploadSessionRequest
    {
        public string FolderId { get; set; }

        public string FileName { get; set; }

        public long FileSize { get; set; }
    }

    public class BoxSessionEndpoint
    {
        public string UploadPart { get; set; }

        public string Commit { get; set; }
    }

    public class BoxFileUploadSession
    {
        public string PartSize { get; set; }

        public BoxSessionEndpoint SessionEndpoints { get; set; }
    }

    public class BoxSessionPartInfo
    {
        public long Offset { get; set; }
    }

    public class BoxUploadPartResponse
    {
        public BoxSessionPartInfo Part { get; set; }
    }

    public class BoxSessionParts
    {
        public IEnumerable<BoxSessionPartInfo> Parts { get; set; }
    }

    /// <summary>
    /// The error body of a failed call; Status is the HTTP status as text, such as "409".
    /// </summary>
    public class BoxError
    {
        public string Code { get; set; }

        public string Status { get; set; }

        public string Message { get; set; }
    }
}

namespace Box.V2.Exceptions
{
    /// <summary>
    /// An error from the service: Message is the JSON error body, Error its fields.
    /// </summary>
    public class BoxException : Exception
    {
        public BoxException(string message, BoxError error, int statusCode) : base(message)
        {
            Error = error;
            StatusCode = statusCode;
        }

        public BoxError Error { get; }

        public int StatusCode { get; }
    }

    public class BoxSessionInvalidatedException : BoxException
    {
        public BoxSessionInvalidatedException(string message) : base(message, null, 401)
        {
        }
    }

    // The stand-in reports every service error as a plain BoxException; these two only exist for
    // the uploader's catch blocks.
    public class BoxConflictException<T> : BoxException
    {
        public BoxConflictException(string message, BoxError error) : base(message, error, 409)
        {
        }
    }

    public class BoxPreflightCheckConflictException<T> : BoxException
    {
        public BoxPreflightCheckConflictException(string message, BoxError error) : base(message, error, 409)
        {
        }
    }
}

namespace Box.V2.Utility
{
    public static class Helper
    {
        /// <summary>
        /// Base64 SHA-1 of the bytes from the stream's current position to its end.
        /// </summary>
        public static string GetSha1Hash(Stream stream)
        {
            return Convert.ToBase64String(SHA1.HashData(stream));
        }
    }
}
