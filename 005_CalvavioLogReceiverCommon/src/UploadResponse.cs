/*
 * Holds the result of an upload as three strings, set through the constructor or the init setters.
 */
namespace Calvavio.LogReceiver.Common
{
    public record UploadResponse
    {
        public UploadResponse(string UploadId, string Message, string SeqUrl) => (this.UploadId, this.Message, this.SeqUrl) = (UploadId, Message, SeqUrl);

        public string UploadId { get; init; }

        public string Message { get; init; }

        public string SeqUrl { get; init; }

        /// <summary>
        /// Gives the values back in constructor order, so var (id, message, url) = response unpacks
        /// them.
        /// </summary>
        public void Deconstruct(out string UploadId, out string Message, out string SeqUrl)
        {
            UploadId = this.UploadId;
            Message = this.Message;
            SeqUrl = this.SeqUrl;
        }
    }
}
