using System;

namespace PrivoLix.StyleGuard.Core
{
	/// <summary>
	/// Key/value storage the core keeps its values in (the app's DataStore).
	/// </summary>
	public interface IStore
	{
		string GetStoredValue(string name);
		void StoreValue(string name, string value);
		void DeleteValue(string name);
	}

	/// <summary>
	/// Lets the core ask the user for a file or a folder (the app's AppDelegate).
	/// </summary>
	public interface IFileChooser
	{
		string ChooseFile();
		string ChooseFolder();
	}
}
