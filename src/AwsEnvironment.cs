/*
 * Builds the checksum response header name by putting the S3 user-metadata prefix in front of the
 * checksum suffix.
 */
namespace Autodesk.Revit.Config.Client
{
    internal static class AwsEnvironment
    {	        
		public static string ChecksumHeader
		{
			get { return "x-amz-meta-"+ ChecksumSuffix; }
		}

        public static string ChecksumSuffix
        {
            get { return "ads-sha512"; }
        }
    }
}
