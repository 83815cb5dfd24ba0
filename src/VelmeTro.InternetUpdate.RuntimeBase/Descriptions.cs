/*
 * Holds the text shown for an update and its cautions, filled from constructor arguments. The base
 * description always reports no image. The subclass downloads its image once, while it is being
 * constructed, and then reports the cached local file name. Cautions only hold process names.
 */
using System;

namespace VelmeTro.InternetUpdate.RuntimeBase
{
    internal class EmbeddedUpdateDescriptionPlainText : IUpdateDescription
    {
        public EmbeddedUpdateDescriptionPlainText(string[] lines)
        {
            Lines = lines;
        }

        public string[] Lines { get; }
        public virtual string ImagePath => null;
    }

    /// <summary>
    /// The image is fetched into the cache as the manifest is read; a failure leaves no image.
    /// </summary>
    internal class EmbeddedUpdateDescriptionPlainTextWithImage : EmbeddedUpdateDescriptionPlainText
    {
        private readonly string imagePath;

        public EmbeddedUpdateDescriptionPlainTextWithImage(string[] lines, IDownloadableFile image)
            : base(lines)
        {
            try
            {
                image.Download(null);
                // LocalFileName is read only after Download returns, so a throwing download never
                // sets imagePath and it stays null.
                imagePath = image.LocalFileName;
            }
            catch (Exception ex)
            {
                // The exception is recorded instead of rethrown, so building the description never
                // fails because of its image.
                Runtime.ExceptionCollector.Add(ex);
            }
        }

        public override string ImagePath => imagePath;
    }

    internal class UpdateCautionsRunningProcesses : IUpdateCautions
    {
        public UpdateCautionsRunningProcesses(string[] names)
        {
            ProcessNames = names;
        }

        public string[] ProcessNames { get; }
    }
}
