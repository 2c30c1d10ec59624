/*
 * Certificate helper entry points. As shown, each sets its out values to null and returns null or
 * an empty string.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Utils.Security
{
	public class CertificateHelper
	{
		public static X509Certificate2 CreateCertificate(TaskProcessor.Communicator.Tp_SignerData data, Action<int> OnFirstSigning, out string errors, out string warnings)
		{
			errors = null;
			warnings = null;

			return null;
		}

		public static string GetCertmgrDisplayName(StoreName storeName)
		{
			return "";
		}

		public static X509Certificate2 FindCertificateByThumbprint(string thumbprint, StoreLocation? storeLocation, StoreName storeName, bool validOnly, out string errorDetails)
		{
			errorDetails = null;

			return null;
		}
	}
}
