/*
 * Extracts an image from dropped or pasted data: it loads a Bitmap only when the data holds
 * exactly one file name that exists and ends in .png, .jpg or .jpeg, ignoring case, and returns
 * null in every other case.
 */
using Avalonia.Input;

using Avalonia.Media.Imaging;

using Avalonia.Platform.Storage;

using System;


using System.IO;

using System.Linq;

using System.Runtime.CompilerServices;





namespace elvezo.Behaviors

{
    public static class DataObjectExtensions

    {

        /// <summary>
        /// A bitmap is built directly from the file path, so a file with a matching extension but
        /// unreadable content throws from the Bitmap constructor instead of returning null.
        /// </summary>
        public static Bitmap GetBitmap(this IDataObject data)

        {

            if (data.Contains(DataFormats.FileNames))

            {

                var fileNames = data.GetFileNames();

                

                if (fileNames.Count() == 1) // Only one file is supported at the time.

                {

                    string name = fileNames.First();

                    string ext = Path.GetExtension(name).ToLower();

                    if (File.Exists(name))

                    {

                        if (ext == ".png" || ext == ".jpg" || ext == ".jpeg")

                        {

                            return new Bitmap(name);

                        }

                    }

                }

            }



            return null;

        }

    }

}
