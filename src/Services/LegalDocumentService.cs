/*
 * Both public getters pass a file name and a display name to Read, which builds the path under the
 * base directory, then checks that the file exists, caps its size and reads its text. Each refusal
 * or caught failure returns a document whose Available stays false and whose Unavailable holds the
 * reason. Only ArgumentException from Path.Combine and IOException or UnauthorizedAccessException
 * from the load are caught; anything else propagates to the caller.
 */
using System;
using System.IO;

namespace MelriVel.Services
{
    /// <summary>
    /// Reads the two legal documents, <c>eula.txt</c> and <c>THIRD-PARTY-NOTICES.txt</c>,
    /// that ship next to the executable.
    ///
    /// The documents are returned verbatim. When a document is missing, too large or
    /// unreadable, the returned document explains why in <see cref="LegalDocument.Unavailable"/>.
    /// </summary>
    public class LegalDocumentService
    {
        public const string EULA_FILE_NAME = "eula.txt";
        public const string NOTICES_FILE_NAME = "THIRD-PARTY-NOTICES.txt";

        /// <summary>
        /// Upper bound on the size of a document that is loaded.
        /// </summary>
        private const long MAX_DOCUMENT_BYTES = 4L * 1024L * 1024L;

        private readonly string _baseDirectory;

        /// <summary>
        /// AppContext.BaseDirectory is the directory the application loads its assemblies from, so
        /// the documents are looked for beside the executable.
        /// </summary>
        public LegalDocumentService() : this(AppContext.BaseDirectory)
        {
        }

        public LegalDocumentService(string baseDirectory)
        {
            _baseDirectory = baseDirectory;
        }

        public LegalDocument GetEula()
        {
            return Read(EULA_FILE_NAME, "End User Licence Agreement");
        }

        public LegalDocument GetThirdPartyNotices()
        {
            return Read(NOTICES_FILE_NAME, "Third-Party Notices");
        }

        private LegalDocument Read(string fileName, string displayName)
        {
            LegalDocument document = new LegalDocument { Name = displayName };

            string path;

            try
            {
                // A null base directory raises ArgumentNullException, which derives from
                // ArgumentException and is therefore caught here as well.
                path = Path.Combine(_baseDirectory, fileName);
            }
            catch (ArgumentException)
            {
                document.Unavailable = fileName + " could not be located.";

                return document;
            }

            // File.Exists also returns false when the caller cannot access the path, so a
            // permission problem can surface as the not-installed message.
            if (!File.Exists(path))
            {
                document.Unavailable = fileName + " was not installed with this build. "
                    + "It ships with released builds; a local development build does not produce it.";

                return document;
            }

            try
            {
                FileInfo info = new FileInfo(path);

                // The cap is 4,194,304 bytes; a file of exactly that size is loaded, while one
                // byte more is refused.
                if (info.Length > MAX_DOCUMENT_BYTES)
                {
                    document.Unavailable = fileName + " is unexpectedly large and was not loaded.";

                    return document;
                }

                document.Text = File.ReadAllText(path);
                // Length counts decoded characters, so a file holding only a byte-order mark reads
                // as empty.
                document.Available = document.Text.Length > 0;

                if (!document.Available)
                {
                    document.Unavailable = fileName + " is empty.";
                }
            }
            catch (IOException exception)
            {
                // If ReadAllText threw, Text keeps its empty default and Available stays false.
                document.Unavailable = fileName + " could not be read: " + exception.Message;
            }
            catch (UnauthorizedAccessException exception)
            {
                document.Unavailable = fileName + " could not be read: " + exception.Message;
            }

            return document;
        }

        /// <summary>
        /// Available is true only when Text is non-empty, and Unavailable is then left empty.
        /// </summary>
        public class LegalDocument
        {
            public bool Available { get; set; }

            public string Name { get; set; } = string.Empty;

            public string Text { get; set; } = string.Empty;

            public string Unavailable { get; set; } = string.Empty;
        }
    }
}
