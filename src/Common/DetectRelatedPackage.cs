/*
 * Copies the tag and related operation out of a detect event into a plain object that can be kept
 * after the event returns.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Galvenex.Bootstrapper.UX.Common
{
    /// <summary>
    /// Detect時に見つかった関連Bundleの記録
    /// </summary>
    public class DetectRelatedPackage
    {
        public DetectRelatedPackage(DetectRelatedBundleEventArgs e)
        {
            BundleTag = e.BundleTag;
            Operation = e.Operation;
        }

        public string BundleTag { get; private set; }
        public RelatedOperation Operation { get; private set; }
    }
}
