/*
 * Holds a folder's file and subfolder names, set from inside the assembly.
 */
namespace Valvavel.WebApp.Framework.Greenglass {
	public class FolderContents {
		public string[] FileNames { get; internal set; }
		public string[] SubfolderNames { get; internal set; }
	}
}
