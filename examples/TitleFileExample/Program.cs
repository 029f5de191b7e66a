/*
 * Packs files into a title file or inspects one, choosing the command from the first argument.
 * Pack writes a head built from the output name and the current user, adds the inputs as content
 * and saves before the file is disposed. Open checks the file type, sets validation, then prints
 * the head, thumbnail size, flags and the path of the extracted title. Any exception ends with
 * exit code 1.
 */
using System;
using System.IO;
using System.Linq;
using TaldeFen;

namespace TitleFileExample
{
    /// <summary>
    /// pack OUT FILE...: wraps a .xaml with its .xaml.jpg and resources, or one .gtzip, into a
    /// title file. open FILE: prints its head, thumbnail size and the extracted title's path.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            try
            {
                // Needs pack, an output path and at least one input; fewer arguments fall through
                // to usage.
                if (args.Length >= 3 && args[0] == "pack")
                {
                    using (var file = NortaRixTitleFile.Open(args[1], FileMode.Create, FileAccess.Write))
                    {
                        file.HeadInfo = new HeadInfo { no = "1", name = Path.GetFileNameWithoutExtension(args[1]), author = Environment.UserName };
                        file.SetContentFromUriList(args.Skip(2).Select(Path.GetFullPath).ToList());
                        file.Save();
                    }
                    Console.WriteLine("packed " + args[1]);
                    return 0;
                }
                if (args.Length == 2 && args[0] == "open")
                {
                    if (!NortaRixTitleFile.IsNortaRixTitleFile(args[1]))
                    {
                        Console.WriteLine("not a title file: " + args[1]);
                        return 1;
                    }
                    // Set on the static property before Open, so it applies to this open and to
                    // any later one.
                    NortaRixTitleFile.GobalValidation = new DefaultValidation("");
                    using (var file = NortaRixTitleFile.Open(args[1], FileMode.Open, FileAccess.Read))
                    {
                        Console.Write(file.HeadInfo);
                        Console.WriteLine("thumbnail: " + file.Thumbnail.Length + " bytes");
                        Console.WriteLine("visible: " + file.Visible + ", available: " + file.Available);
                        Console.WriteLine("extracted: " + file.GetOriginTitleToTemp(file.HeadInfo.name));
                    }
                    return 0;
                }
                Console.WriteLine("usage: TitleFileExample.exe pack OUT FILE... | open FILE");
                return 2;
            }
            catch (Exception ex)
            {
                // Errors from either command, such as an unreadable input, print only the message.
                Console.WriteLine("error: " + ex.Message);
                return 1;
            }
        }
    }
}
