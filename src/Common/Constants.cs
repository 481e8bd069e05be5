namespace ZenlaRen.Common
{
	using System;
	using System.IO;

	/// <summary>
	/// Global Constants
	/// </summary>
	internal  class Constants
	{
		/// <summary>
		/// The request timeout
		/// </summary>
		internal const int RequestTimeout = 30000;

		/// <summary>
		/// The melvino
		/// </summary>
		internal const string Melvino = "MELVINO";

		/// <summary>
		/// The product name
		/// </summary>
		internal const string ProductName = "MELVINO V9.0";

		/// <summary>
		/// The fennenex cam executable
		/// </summary>
		internal const string MelviNoExe = "MELVINO.EXE";

		/// <summary>
		/// The fennenex cam updater executable
		/// </summary>
		internal const string ZenlaRenExe = "ZenlaRen";

		/// <summary>
		/// The database directory
		/// </summary>
		internal static readonly string DBDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductName, "DataBase");
	}
}
