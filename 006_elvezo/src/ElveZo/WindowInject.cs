/*
 * Edits the description stored in a WAV file. The window loads Description into a rich text box.
 * On Ctrl+Enter or the inject button, the trimmed text, if it changed, becomes the description of
 * the bext chunk and, through SetDescription at index - 1, of the axml chunk. The file is rebuilt
 * into a temporary file in this order: header, the two chunks, every other chunk except fmt, then
 * the sample data. The RIFF and data lengths are then patched and the temporary file is copied
 * over the original. Ctrl+G replaces the text with the main window's selected file name.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System;
using System.IO;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowInject.xaml
    /// </summary>
	public partial class WindowInject : Window
	{
        /// <summary>
        /// Filename is the file that gets rewritten. Description is shown on load and compared
        /// against the edited text to detect a change.
        /// </summary>
        public string Filename = "";
        public string Description = "";
        public string newDescription = "";
        /// <summary>
        /// One is subtracted from this value before it is passed to SetDescription, so index 1 maps
        /// to position 0.
        /// </summary>
        public int index = 0;
        /// <summary>
        /// Set only after the rebuilt file has been copied over the original.
        /// </summary>
        public bool bChanged = false;

        private const int READ_SIZE  = 0x30000; // 192kb
        /// <summary>
        /// addlen sums the size of each chunk written plus 8 for its header. poslen holds the value
        /// returned by DataHeaderdWrite, which is passed back later to patch the data length.
        /// Neither is reset, but the window always closes after one injection.
        /// </summary>
        private int addlen = 0;
        private int poslen = 0;



        public WindowInject()
		{
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtboxInject.Document.Blocks.Clear();
            txtboxInject.Document.Blocks.Add(new Paragraph(new Run(Description)));
            txtboxInject.Focus();
            // Selecting all the text means that typing replaces it entirely.
            txtboxInject.SelectAll();
        }

        private void btnCancel_Clk(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void WindowInject_KeyUp(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Escape) {
                this.Close();
                e.Handled = true;
            }
            else if ((System.Windows.Forms.Control.ModifierKeys & (System.Windows.Forms.Keys.Control)) == (System.Windows.Forms.Keys.Control))
            {
                switch (e.Key)
                {
                    case Key.Return:
                        InjectDescription();
                        e.Handled = true;
                        break;
                    case Key.G:
                        btnFilename_Clk(null, null);
                        e.Handled = true;
                        break;
                }

            }
        }
        private void btnInject_Clk(object sender, RoutedEventArgs e)
        {
            InjectDescription();
        }
        private void InjectDescription()
        {

            TextRange tr = new TextRange(txtboxInject.Document.ContentStart, txtboxInject.Document.ContentEnd);
            // TrimEnd drops the trailing newline that TextRange.Text adds after the last
            // paragraph. Without it, an unedited text would never compare equal.
            newDescription = tr.Text.TrimEnd();
            if (newDescription.CompareTo(Description) == 0)
            {
                Close();
                return;
            }

            BinaryWriter writer = null;
            // A random name in the temp folder with a .wav extension. The original file is not
            // touched until the final copy.
            string tempFilename = System.IO.Path.ChangeExtension(System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName()), ".wav");

            try
            {



                writer = new BinaryWriter(File.Open(tempFilename, FileMode.Create));

                //open the input file
                using (WaveStreamReader reader = new WaveStreamReader(Filename))
                {
                    ElveZo.Chunks.AxmlChunk cAxml = null;
                    ElveZo.Chunks.BextChunk cBext = null;
                    // If the file has several bext or axml chunks, the last one found is the one
                    // used.
                    foreach (ElveZo.Chunks.Chunk chunk in reader.chunkList)
                    {
                        if (chunk.signature.ToLower().CompareTo("bext") == 0)
                        {
                            cBext = new ElveZo.Chunks.BextChunk(chunk);
                        }
                        else if (chunk.signature.ToLower().CompareTo("axml") == 0)
                        {
                            cAxml = new ElveZo.Chunks.AxmlChunk(chunk);
                        }

                    }
                    if (cBext == null)
                    {
                        // A newly created bext chunk does not get the marker added below.
                        cBext = new ElveZo.Chunks.BextChunk();
                    }
                    else
                    {
                        // The "ElveZo Injected" marker is added to CodingHistory only once, even
                        // across repeated injections.
                        cBext.CodingHistory = cBext.CodingHistory.Trim();
                        if (cBext.CodingHistory.Length > 0)
                        {
                            if (!cBext.CodingHistory.Contains("ElveZo Injected"))
                            {
                                cBext.CodingHistory = cBext.CodingHistory + "\r\nElveZo Injected";
                            }
                        }
                        else
                        {
                            cBext.CodingHistory = "ElveZo Injected";
                        }
                    }
                    if (cAxml == null)
                    {
                        cAxml = new ElveZo.Chunks.AxmlChunk();
                    }
                    cBext.Description = newDescription;
                    cAxml.SetDescription(index-1, newDescription);

                    WAVHDR wavHeader = Utils.WaveHeaderFill(reader);

                    // The block alignment is rounded up to an even number, as RIFF chunks are
                    // word-aligned. For example, a block align of 3 gives 4, and 4 stays 4.
                    int align = (wavHeader.wBlockAlign % 2 == 0) ? ((int)wavHeader.wBlockAlign) : ((int)wavHeader.wBlockAlign + 1);
                    cBext.aligment = align;
                    cBext.Align(0);
                    cAxml.aligment = align;
                    cAxml.Align(0);

                    Utils.WaveHeaderdWrite(writer, wavHeader);
                    cBext.Save(writer);
                    addlen += cBext.len + 8;
                    cAxml.Save(writer);
                    addlen += cAxml.len + 8;
                    //Iterate chunks             
                    uint realDataSize = 0;

                    foreach (ElveZo.Chunks.Chunk chunk in reader.chunkList)
                    {
                        // This second pass leaves out bext and axml, which were already written
                        // above, and fmt.
                        if (chunk.signature.ToLower().CompareTo("bext") != 0 && chunk.signature.ToLower().CompareTo("axml") != 0 && chunk.signature.ToLower().CompareTo("fmt ") != 0)
                        {
                            if (chunk.signature.ToLower().CompareTo("data") == 0)
                            {
                                poslen = Utils.DataHeaderdWrite(writer, wavHeader);
                                int bytesRead; //stores the number of bytes read each time
                                byte[] buffer = new byte[READ_SIZE];

                                // Copies bytes from reader.Read until it returns 0. realDataSize
                                // counts the bytes actually copied, and that total is the data
                                // length patched in afterwards.
                                while ((bytesRead = reader.Read(buffer, 0, READ_SIZE)) > 0)
                                {
                                    //write that data into the output file
                                    writer.Write(buffer, 0, bytesRead);
                                    realDataSize += Convert.ToUInt32(bytesRead);
                                }
                            }
                            else
                            {
                                chunk.Align(align);
                                chunk.Save(writer);
                                addlen += chunk.len + 8;
                            }
                        }
                    }

                    // The RIFF size is the data plus the 44-byte standard header minus the 8 bytes
                    // of the RIFF id and size field, plus the extra chunks. For example, with 1000
                    // data bytes and addlen 600, the size is 1000 + 44 - 8 + 600 = 1636.
                    Utils.WaveDataHeaderLengthdWrite(writer, (uint)(realDataSize + 44 - 8 + addlen), realDataSize, poslen);
                    // The writer is closed before the copy so the file is complete. Setting it to
                    // null keeps the catch block from closing it a second time.
                    writer.Close();
                    writer = null;

                    reader.Close();
                }
                // The original is overwritten in place by the copy, so it is never removed
                // before the new content is in place.
                File.Copy(tempFilename, Filename, true);

            }
            catch (Exception ex)
            {
                // On any failure the error is shown and the window closes with bChanged still
                // false. The using block has already disposed the reader, and the finally block
                // still removes the temporary file.
                WindowMain.ShowError("Injection: Couldn't Inject Sound File", System.IO.Path.GetFileName(Filename), ex.Message);

                if (writer != null)
                    writer.Close();
                Close();
                return;
            }
            finally
            {
                // Runs on every path. If the temporary file cannot be deleted, this is only
                // logged.
                if (System.IO.File.Exists(tempFilename))
                {
                    try
                    {
                        System.IO.File.Delete(tempFilename);
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Warning, "Injection: Couldn't delete temporary file" + tempFilename + "\n" + ex.Message);
                    }
                }
            }
            bChanged = true;
            Close();
        }

        private void btnFilename_Clk(object sender, RoutedEventArgs e) {
            // Takes the file name from the row the main window currently reports as selected.
            SelectedRow row = WindowMain.self.GetFileInfo();
            txtboxInject.Document.Blocks.Clear();
            txtboxInject.Document.Blocks.Add(new Paragraph(new Run(row.sFilenameOnly)));
            txtboxInject.Focus();
            txtboxInject.SelectAll();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove lets the user drag the window from any point on it.
            base.OnMouseLeftButtonDown(e);  // To make the standard events working
            DragMove();
        }

    }
}
