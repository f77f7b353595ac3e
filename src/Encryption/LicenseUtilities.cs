namespace Encryption
{
	/// <summary>
	/// What the program reads after a licence check: its outcome, the run time counted so far and
	/// where the licence file was found. Checked is raised after every check, Exiting once when the
	/// process exits.
	/// </summary>
	internal class LicenseUtilities
	{
		internal static bool Requested;
		internal static readonly LicenseUtilities Current = new LicenseUtilities();
		internal ValidationResult Status = ValidationResult.ValidationFailed;
		internal int Usage;
		internal StorageKind Storage;
		internal string Location = "";

		internal static event System.Action Checked;

		internal static event System.Action Exiting;

		static LicenseUtilities()
		{
			System.AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
		}

		internal static void OnChecked()
		{
			System.Action handler = Checked;
			if (handler != null)
				handler();
		}

		private static void OnProcessExit(object sender, System.EventArgs args)
		{
			System.Action handler = Exiting;
			if (handler != null)
				handler();
		}

		/// <summary>
		/// Deletes the licence file at path; a file that is missing or locked is left as it is.
		/// </summary>
		internal void RemoveLicense(string path)
		{
			try
			{
				System.IO.File.Delete(path);
			}
			catch
			{
			}
		}
	}
}
