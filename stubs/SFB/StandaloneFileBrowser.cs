// Stand-in for the StandaloneFileBrowser plug-in's native file panels: a console panel that prints its
// title and the folder it opens in, then reads the chosen path from standard input.
using System;
using System.IO;
using System.Linq;

namespace SFB
{
    public struct ExtensionFilter
    {
        public string name;
        public string[] extensions;

        public ExtensionFilter(string name, params string[] extensions)
        {
            this.name = name;
            this.extensions = extensions;
        }
    }

    public static class StandaloneFileBrowser
    {
        public static string[] OpenFolderPanel(string title, string directory, bool multiselect)
        {
            return Ask(title, directory, multiselect);
        }

        public static string[] OpenFilePanel(string title, string directory, ExtensionFilter[] extensions, bool multiselect)
        {
            return Ask(title, directory, multiselect);
        }

        public static string SaveFilePanel(string title, string directory, string defaultName, ExtensionFilter[] extensions)
        {
            return Ask(title, directory, false).FirstOrDefault() ?? "";
        }

        // One line: the chosen path, or several separated by | where more than one may be chosen; an
        // empty line or the end of input cancels. A name without a folder is taken from the panel's
        // folder, and paths come back with \ as the separator, as the Windows panels give them.
        static string[] Ask(string title, string directory, bool multiselect)
        {
            Console.WriteLine(title + " [" + directory + "]");
            var line = Console.ReadLine();
            if (string.IsNullOrEmpty(line))
            {
                return new string[0];
            }
            var folder = directory.Replace('\\', '/');
            return (multiselect ? line.Split('|') : new[] { line })
                .Select(path => Path.GetFullPath(Path.Combine(folder, path.Replace('\\', '/'))).Replace('/', '\\'))
                .ToArray();
        }
    }
}
