/*
 * Lists .docx files, picked by folder or dropped onto the window, and converts them to HTML with
 * OpenXmlPowerTools. The result is shown in the embedded browser and in the output text box. Each
 * list row is a four-element string array: status mark, file name, tab-separated conversion notes,
 * and full path. The convert handlers fill columns 0 and 2 from the string that ConvertToHtml
 * returns. Window layout, folder, due date and a check value from GetParityCheck persist in
 * application settings, and a negative myParity blocks both convert buttons. CheckSLMStatus asks a
 * license server for the key's expiry and rewrites the due date and check value.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using Microsoft.WindowsAPICodePack.Dialogs;
using DocumentFormat.OpenXml.Packaging;
using System.IO;
using OpenXmlPowerTools;
using System.Windows.Controls.Ribbon;
using System.Diagnostics;
using System.Net.Http;

namespace DocxConverter
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : RibbonWindow
    {
        /// <summary>
        /// Joins the source directory and base name when building the .html path in
        /// ExtReplaceToHTML and ConvertToHtml.
        /// </summary>
        const string DELIMITER = @"\";
        /// <summary>
        /// Status marks written to column 0 of each row: not converted, converted, and failed
        /// (UNCONVERTEDWERR). CONVERTEDWINFO is not written anywhere in this class.
        /// </summary>
        const string UNCONVERTED = "未";
        const string CONVERTED = "○";
        const string CONVERTEDWINFO = "ｉ";
        const string UNCONVERTEDWERR = "×";
        /// <summary>
        /// Placeholder for the notes column (index 2) of a row that has not been converted.
        /// </summary>
        const string NULLSTRING = "";
        /// <summary>
        /// Last chosen folder. Reload does nothing while this is empty.
        /// </summary>
        string strFolderPath;
        DateTime dueDate;
        /// <summary>
        /// Check value tied to dueDate. -1 marks an expired or inconsistent state: it blocks
        /// conversion, and Window_Closing then skips saving.
        /// </summary>
        long myParity;
        string myMailAddress;
        string myLicense;

        public MainWindow()
        {
            InitializeComponent();
            strFolderPath = "";
            // Runs after InitializeComponent because it sizes grid parts and list columns that
            // only exist once the XAML is loaded.
            initialDataRead();
        }

        private void initialDataRead()
        {
            // Window geometry comes from settings. GetParityCheck reads these same settings
            // values, so they must not be changed without recomputing myParity.
            this.Left = Properties.Settings.Default.myLeft;
            this.Top = Properties.Settings.Default.myTop;
            this.Width = Properties.Settings.Default.myWidth;
            this.Height = Properties.Settings.Default.myHeight;
            cldLeft.Width = new GridLength(Properties.Settings.Default.mySrcWidth, GridUnitType.Pixel);
            rwdBottom.Height = new GridLength(Properties.Settings.Default.myOutHeight, GridUnitType.Pixel);
            dueDate = Properties.Settings.Default.myDueDate;
            myParity = Properties.Settings.Default.myParity;
            myLicense = Properties.Settings.Default.myLicense;
            myMailAddress = Properties.Settings.Default.myAddress;
            // With a stored key and a due date less than a month away (e.g. today Jun 10, due Jul
            // 1 < Jul 10), the server is asked first. That call may replace dueDate and myParity
            // before the checks below.
            if (dueDate < DateTime.Today.AddMonths(1) && myLicense != "")
            {
                CheckSLMStatus(myLicense);
            }
            // The checks run in order. A positive stored value that mismatches gives a warning and
            // -1. Any other mismatch, such as a zero default, gives -1 silently. A date more than
            // a day past gives -1 plus a notice. Within 10 days gives a notice only, e.g. now Jan
            // 12 with due Jan 20, since Jan 22 >= Jan 20.
            if (myParity > 0 && GetParityCheck(dueDate) != myParity)
            {
                myParity = -1;
                MessageBox.Show("期限管理ファイルが変更されたおそれがあります。提供者にご連絡ください。", "警告");
            }
            else if (GetParityCheck(dueDate) != myParity)
            {
                myParity = -1;
            }
            else if (DateTime.Now > dueDate.AddDays(1))
            {
                myParity = -1;
                MessageBox.Show("有効期限は、[" + dueDate.ToLongDateString() + "]です。更新していただける場合は、提供者にご連絡ください。", "情報");
            }
            else if (DateTime.Now.AddDays(10) >= dueDate) {
                MessageBox.Show("有効期限は、[" + dueDate.ToLongDateString() + "]です。更新していただける場合は、提供者にご連絡ください。", "情報");
            }
            // Restores the first two column widths; the list view must define at least two
            // columns.
            var gvColumns = ((GridView)lsvSource.View).Columns; // GridView更新用
            gvColumns.ElementAt(0).Width = Properties.Settings.Default.myColumn0;
            gvColumns.ElementAt(1).Width = Properties.Settings.Default.myColumn1;
            strFolderPath = Properties.Settings.Default.myFolderPath;
            if (strFolderPath == "")
            {
                // With no saved folder, the user's Documents folder is the starting point for the
                // picker.
                strFolderPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            }
            var iAsbly = System.Reflection.Assembly.GetEntryAssembly();
            string strPath = System.IO.Directory.GetParent(iAsbly.Location).ToString();
            // Shows Readme.mht from the executable's folder as the start page.
            wbContentView.Navigate(new Uri(strPath + @"\Readme.mht"));
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Saves only in the normal window state, so maximized or minimized bounds are not
            // stored. Nothing is saved while myParity is negative, so an invalid state is not
            // replaced by a freshly computed matching value.
            if (this.WindowState == WindowState.Normal && myParity >= 0)
            {
                SavePositionEtc();
            }
        }

        private void SavePositionEtc()
        {
            Properties.Settings.Default.myLeft = this.Left;
            Properties.Settings.Default.myTop = this.Top;
            Properties.Settings.Default.myWidth = this.Width;
            Properties.Settings.Default.myHeight = this.Height;
            Properties.Settings.Default.mySrcWidth = cldLeft.Width.Value;
            Properties.Settings.Default.myOutHeight = rwdBottom.Height.Value;
            var gvColumns = ((GridView)lsvSource.View).Columns; // GridView更新用
            Properties.Settings.Default.myColumn0 = gvColumns.ElementAt(0).Width;
            Properties.Settings.Default.myColumn1 = gvColumns.ElementAt(1).Width;
            Properties.Settings.Default.myFolderPath = strFolderPath;
            Properties.Settings.Default.myDueDate = dueDate;
            // Recomputed rather than copied from myParity, so it matches the geometry saved above.
            Properties.Settings.Default.myParity = GetParityCheck(dueDate);
            Properties.Settings.Default.myAddress = myMailAddress;
            Properties.Settings.Default.myLicense = myLicense;
            Properties.Settings.Default.Save();
        }

        private void ExecuteClose(object sender, ExecutedRoutedEventArgs e)
        {
            this.Close();
        }

        private void ExecuteHelp(object sender, ExecutedRoutedEventArgs e)
        {
            // ヘルプブラウザ
            var iAsbly = System.Reflection.Assembly.GetEntryAssembly();
            string strPath = System.IO.Directory.GetParent(iAsbly.Location).ToString();
            // Same help page as at startup and in rbtHelp_Click.
            wbContentView.Navigate(new Uri(strPath + @"\Readme.mht"));
        }

        private void lsvSource_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // GridView列の幅調整対応
            if (sender is ListView)
            {
                // Skips the first layout pass, where the previous width is 0 and would divide by
                // zero. Each column keeps its share, e.g. 100 wide at 400 becomes 150 at 600.
                if (e.PreviousSize.Width > 0.0)
                {
                    foreach (GridViewColumn column in ((GridView)(sender as ListView).View).Columns)
                    {
                        column.Width = column.Width / e.PreviousSize.Width * e.NewSize.Width;
                    }
                }
            }
        }

        private void cmbSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void rbbConvertAll_Click(object sender, RoutedEventArgs e)
        {
            // Negative myParity means expired or inconsistent; nothing is converted.
            if (myParity < 0)
            {
                MessageBox.Show("使用する期間が過ぎています。更新する場合は、提供者にご連絡ください。", "情報");
                return;
            }
            if (lsvSource.Items.Count > 0)
            {
                // Counts successful conversions only; failures get the × mark.
                int iCount = 0;
                txbOutput.Text = "";
                for (int i = 0; i < lsvSource.Items.Count; i++)
                {
                    // Column 3 holds the full .docx path; the HTML is written into that same
                    // folder.
                    string result = ConvertToHtml(((string[])lsvSource.Items[i])[3],
                        Path.GetDirectoryName(((string[])lsvSource.Items[i])[3]));
                    // An empty result means ConvertToHtml failed and has already shown its error
                    // box.
                    if (result != "")
                    {
                        ((string[])lsvSource.Items[i])[0] = CONVERTED;
                        ((string[])lsvSource.Items[i])[2] = result;
                        // The notes are tab-separated; each tab becomes a new indented line in the
                        // output box.
                        txbOutput.Text = txbOutput.Text + result.Replace("\t", "\r\n  ") + Environment.NewLine + Environment.NewLine;
                        iCount++;
                    }
                    else
                    {
                        ((string[])lsvSource.Items[i])[0] = UNCONVERTEDWERR;
                    }
                    // Refreshes inside the loop, so marks and the running count update after each
                    // file.
                    lsvSource.Items.Refresh();
                    stbRunState.Content = iCount + "個のファイルを変換しました。";
                }
            }
        }

        private void rbbConvertOne_Click(object sender, RoutedEventArgs e)
        {
            if (myParity < 0)
            {
                MessageBox.Show("使用する期間が過ぎています。更新する場合は、提供者にご連絡ください。", "情報");
                return;
            }
            // -1 when nothing is selected, in which case nothing happens.
            int iIndex = lsvSource.SelectedIndex;
            if (iIndex >= 0)
            {
                txbOutput.Text = "";

                string strHtmlName;
                string strFileName;

                strFileName = ((string[])lsvSource.Items[iIndex])[3];
                // Same conversion as Convert All, for the selected row only; the output box is
                // cleared first.
                strHtmlName = ConvertToHtml(strFileName,
                    Path.GetDirectoryName(((string[])lsvSource.Items[iIndex])[3]));
                if (strHtmlName != "")
                {
                    ((string[])lsvSource.Items[iIndex])[0] = CONVERTED;
                    ((string[])lsvSource.Items[iIndex])[2] = strHtmlName;
                    txbOutput.Text = txbOutput.Text + strHtmlName.Replace("\t", "\r\n  ");
                    stbRunState.Content = "ファイルを変換しました。";
                }
                else
                {
                    ((string[])lsvSource.Items[iIndex])[0] = UNCONVERTEDWERR;
                }
                // The row arrays are changed in place, so Refresh is needed for the list to show
                // the new mark.
                lsvSource.Items.Refresh();
                // ブラウザ表示
                if (File.Exists(ExtReplaceToHTML(strFileName)))
                {
                    FileInfo fi = new FileInfo(ExtReplaceToHTML(strFileName));
                    wbContentView.Navigate(new Uri(fi.FullName));
                }
            }
        }

        /// <summary>
        /// Same folder and base name with .html, e.g. C:\a\doc.docx becomes C:\a\doc.html.
        /// </summary>
        private string ExtReplaceToHTML(string strFileName)
        {
            return System.IO.Path.GetDirectoryName(strFileName) + DELIMITER +
                System.IO.Path.GetFileNameWithoutExtension(strFileName) + ".html";
        }

        /// <summary>
        /// Returns the HTML file name plus tab-separated notes, or "" on any exception after
        /// showing its message. The HTML goes to outputDirectory and images go to a sibling
        /// "_files" folder.
        /// </summary>
        public static string ConvertToHtml(string file, string outputDirectory)
        {
            FileInfo wordFile = new FileInfo(file);
            Console.WriteLine(wordFile.Name);
            try
            {
                // ファイルをロックしないようにメモリ上で開く
                byte[] byteArray = File.ReadAllBytes(wordFile.FullName);
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    // An expandable MemoryStream is needed because the package is opened editable.
                    // Any edits stay in memory and never reach the source file.
                    memoryStream.Write(byteArray, 0, byteArray.Length);
                    using (WordprocessingDocument wDoc = WordprocessingDocument.Open(memoryStream, true))
                    {
                        // Default target built from the bare file name; replaced below whenever
                        // outputDirectory is given.
                        FileInfo htmlFileName = new FileInfo(
                            Path.GetDirectoryName(wordFile.Name) + DELIMITER +
                            Path.GetFileNameWithoutExtension(wordFile.Name) + ".html");

                        // Null or empty keeps the default name. A folder that does not exist
                        // throws, which the catch below turns into a message box and "".
                        if (outputDirectory != null && outputDirectory != String.Empty)
                        {
                            DirectoryInfo di = new DirectoryInfo(outputDirectory);
                            if (!di.Exists)
                            {
                                throw new OpenXmlPowerToolsException("出力フォルダーが存在していません。");
                            }
                            // 引数で指定したフォルダーにHTMLを作成
                            htmlFileName = new FileInfo(Path.Combine(di.FullName, htmlFileName.Name));
                        }

                        // Drops ".html" (5 characters) and appends "_files", e.g. out\doc.html
                        // becomes out\doc_files.
                        string imageDirectoryName = htmlFileName.FullName.Substring(0, htmlFileName.FullName.Length - 5) + "_files";
                        int imageCounter = 0;
                        var pageTitle = wordFile.FullName;
                        var part = wDoc.CoreFilePropertiesPart;
                        // The page title is the Dublin Core title from the core properties. It is
                        // the full source path when that part is absent, and null when the part
                        // has no title.
                        if (part != null)
                            pageTitle = (string)part.GetXDocument()
                                .Descendants(DC.title)
                                .FirstOrDefault();

                        WmlToHtmlConverterSettings settings = new WmlToHtmlConverterSettings
                        {
                            PageTitle = pageTitle,
                            FabricateCssClasses = true,
                            RestrictToSupportedLanguages = false,
                            RestrictToSupportedNumberingFormats = false,
                            ImageHandler = imageInfo =>
                            {
                                // The image folder is created only when the first image arrives,
                                // so documents without images leave no folder.
                                DirectoryInfo localDirInfo = new DirectoryInfo(imageDirectoryName);
                                if (!localDirInfo.Exists)
                                    localDirInfo.Create();
                                // Incremented before the format check, so skipped images leave
                                // gaps in the numbering (image1, image3).
                                ++imageCounter;
                                // Takes the subtype of the content type, e.g. "image/png" gives
                                // "png".
                                string extension = imageInfo.ContentType.Split('/')[1].ToLower();
                                System.Drawing.Imaging.ImageFormat imageFormat = null;
                                if (extension == "png")
                                    imageFormat = System.Drawing.Imaging.ImageFormat.Png;
                                else if (extension == "gif")
                                    imageFormat = System.Drawing.Imaging.ImageFormat.Gif;
                                else if (extension == "bmp")
                                    imageFormat = System.Drawing.Imaging.ImageFormat.Bmp;
                                else if (extension == "jpeg")
                                    imageFormat = System.Drawing.Imaging.ImageFormat.Jpeg;
                                else if (extension == "tiff")
                                {
                                    // Convert tiff to gif.
                                    extension = "gif";
                                    // TIFF images are saved as GIF, with a .gif extension to
                                    // match.
                                    imageFormat = System.Drawing.Imaging.ImageFormat.Gif;
                                }
                                else if (extension == "x-wmf")
                                {
                                    extension = "wmf";
                                    // The content-type subtype "x-wmf" is saved with a .wmf
                                    // extension.
                                    imageFormat = System.Drawing.Imaging.ImageFormat.Wmf;
                                }

                                // If the image format isn't one that we expect, ignore it,
                                // and don't return markup for the link.
                                if (imageFormat == null)
                                    return null;
                                // The path on disk uses '/' before the file name; the folder part
                                // is the full path from above.
                                string imageFileName = imageDirectoryName + "/image" +
                                    imageCounter.ToString() + "." + extension;
                                try
                                {
                                    // A GDI+ save failure returns null, so no img tag is emitted
                                    // for that image.
                                    imageInfo.Bitmap.Save(imageFileName, imageFormat);
                                }
                                catch (System.Runtime.InteropServices.ExternalException)
                                {
                                    return null;
                                }
                                // Relative source (folder name only, e.g. doc_files/image1.png),
                                // so the HTML works wherever the pair is moved together.
                                string imageSource = localDirInfo.Name + "/image" +
                                    imageCounter.ToString() + "." + extension;

                                // The alt attribute is added only when alt text exists; a null
                                // child is ignored by XElement.
                                XElement img = new XElement(Xhtml.img,
                                    new XAttribute(NoNamespace.src, imageSource),
                                    imageInfo.ImgStyleAttribute,
                                    imageInfo.AltText != null ? new XAttribute(NoNamespace.alt, imageInfo.AltText) : null);
                                return img;
                            }
                        };

                        // Converts the whole document to one XHTML element using the settings and
                        // image handler above.
                        XElement htmlElement = WmlToHtmlConverter.ConvertToHtml(wDoc, settings);
                        // <!DOCTYPE html > 宣言付きのHTMLドキュメントを作成
                        var document = new XDocument(
                                           new XDocumentType("html", null, null, null),
                                           htmlElement);
                        // The replacements below match exact text, including indentation widths
                        // and \r\n line ends, as produced by this serialization. Any layout change
                        // makes them silently stop matching.
                        string strHtml = document.ToString();

                        // Removes the DOCTYPE line just added, along with the XHTML namespace
                        // attribute on the next line.
                        strHtml = strHtml.Replace("<!DOCTYPE html >\r\n", "");

                        strHtml = strHtml.Replace(" xmlns=\"http://www.w3.org/1999/xhtml\"", "");
                        // Removes the div wrapper lines at four-space indentation and pulls the
                        // body tags to the left margin.
                        strHtml = strHtml.Replace("    <div>\r\n", "");
                        strHtml = strHtml.Replace("    </div>\r\n", "");
                        strHtml = strHtml.Replace("  <body>", "<body>");
                        strHtml = strHtml.Replace("  </body>", "</body>");

                        // 段落ごとの修正
                        strHtml = strHtml.Replace("        <br />&#x200e;", "<br />\r\n");

                        // 下線の置換
                        strHtml = strHtml.Replace("<kbd>", "<font style=\"border-bottom:double;\">");
                        // Together with the line above, turns each kbd element into a font element
                        // with a double bottom border. The note check later searches for that
                        // style.
                        strHtml = strHtml.Replace("</kbd>", "</font>");

                        // 段落切り出し; 但し<img>がまだ残るので、連結部で改行する
                        strHtml = System.Text.RegularExpressions.Regex.Replace(
                            strHtml, "\r\n *<p.*?>", "\r\n", System.Text.RegularExpressions.RegexOptions.Multiline);
                        // Opening p tags were replaced by line breaks above; this joins each img
                        // line back onto the text before it.
                        strHtml = System.Text.RegularExpressions.Regex.Replace(
                            strHtml, "\r\n *<img", "<img", System.Text.RegularExpressions.RegexOptions.Multiline);
                        // Each paragraph end becomes a br tag, e.g. "\r\n      <p
                        // class=x>Text</p>" ends up as "\r\nText<br />".
                        strHtml = System.Text.RegularExpressions.Regex.Replace(
                            strHtml, "</p>", "<br />", System.Text.RegularExpressions.RegexOptions.Multiline);
                        // Pulls a br that sits alone at six-space indentation onto the end of the
                        // previous line.
                        strHtml = System.Text.RegularExpressions.Regex.Replace(
                            strHtml, "\r\n      <br />", "<br />", System.Text.RegularExpressions.RegexOptions.Multiline);

                        string strResult;
                        // The result starts with the HTML file name; each feature found appends a
                        // tab and a note.
                        strResult = Path.GetFileName(htmlFileName.FullName);
                        // Plain substring searches: "<b>", "<i>" and "<table>" only match tags
                        // written without attributes.
                        if (strHtml.IndexOf("border-bottom:double") >= 0)
                        {
                            strResult += "\t二重下線が含まれています。";
                        }
                        if (strHtml.IndexOf("<b>") >= 0)
                        {
                            strResult += "\t太字<b>が含まれています。";
                        }
                        if (strHtml.IndexOf("<i>") >= 0)
                        {
                            strResult += "\t斜体<i>が含まれています。";
                        }
                        if (strHtml.IndexOf("<table>") >= 0)
                        {
                            strResult += "\t表<table>が含まれています。";
                        }
                        if (strHtml.IndexOf("<strike>") >= 0)
                        {
                            strResult += "\t取り消し線<strike>が含まれています。";
                        }
                        // Unchanged from the bare file name means no note was added.
                        if (strResult == Path.GetFileName(htmlFileName.FullName))
                        {
                            strResult += ": 注意事項なし。";
                        }

                        // The HTML is written in Shift_JIS, overwriting any earlier file of the
                        // same name.
                        System.Text.Encoding enc = System.Text.Encoding.GetEncoding("shift_jis");
                        System.IO.File.WriteAllText(htmlFileName.FullName, strHtml, enc);

                        return strResult;

                    }
                }
            }
            catch (Exception ex)
            {
                // Covers any failure, such as an unreadable package, a missing output folder or a
                // write error.
                MessageBox.Show(ex.Message, "警告");
                return "";
            }
        }

        /// <summary>
        /// Appends strAddition after a tab, or takes it as is when strBase is empty, so no leading
        /// tab appears.
        /// </summary>
        private void ExistOrNot(ref string strBase, string strAddition)
        {
            if (strBase == "")
            {
                strBase = strAddition;
            }
            else
            {
                strBase = strBase + "\t" + strAddition;
            }
        }

        /// <summary>
        /// Opens a folder picker that starts at the last folder; on OK the file list is rebuilt
        /// from the chosen folder.
        /// </summary>
        private void rbnFolder_Click(object sender, RoutedEventArgs e)
        {
            // 出力場所選択
            var folderPicker = new CommonOpenFileDialog();
            folderPicker.Title = "作業フォルダーの選択";
            folderPicker.IsFolderPicker = true;
            folderPicker.InitialDirectory = strFolderPath;
            folderPicker.AddToMostRecentlyUsedList = false;
            folderPicker.AllowNonFileSystemItems = false;
            folderPicker.DefaultDirectory = strFolderPath;
            folderPicker.EnsureFileExists = true;
            folderPicker.EnsurePathExists = true;
            folderPicker.EnsureReadOnly = false;
            folderPicker.EnsureValidNames = true;
            folderPicker.Multiselect = false;
            folderPicker.ShowPlacesList = true;

            if (folderPicker.ShowDialog() == CommonFileDialogResult.Ok)
            {
                // フォルダー選択
                strFolderPath = folderPicker.FileName;
                // The folder is stored before listing, so Reload and the next session use it.
                readFiles(strFolderPath);
            }
        }

        // フォルダー選択後のファイル列挙
        private void readFiles(string strPathName)
        {
            // Clears the list, the output box and the browser before listing.
            resetUI();
            // フォルダー存在チェック
            if (System.IO.Directory.Exists(strPathName))
            {
                // Top level only: subfolders are not searched.
                string[] strFilePaths = System.IO.Directory.GetFiles(strPathName, "*.docx");
                string strFileName;
                foreach (string strFilePath in strFilePaths)
                {
                    // ファイル名だけ取得
                    strFileName = System.IO.Path.GetFileName(strFilePath);
                    // Names starting with "~" are skipped, which excludes Word's temporary lock
                    // files.
                    if (!strFileName.StartsWith("~")) // テンポラリーファイルは除く
                    {
                        lsvSource.Items.Add(new string[] { UNCONVERTED, strFileName, NULLSTRING, strFilePath });
                    }
                }
                // 見つかったファイル件数出力
                if (lsvSource.Items.Count > 0)
                {
                    stbRunState.Content = lsvSource.Items.Count + "個のファイルがあります。変換できます。";
                }
                else
                {
                    // Shown when the folder exists but holds no usable .docx.
                    stbRunState.Content = "フォルダーを指定してください。";
                }
            }
            else
            {
                System.Windows.MessageBox.Show("フォルダー[" + strPathName + "]が見つけられません。");
            }
        }

        private void resetUI()
        {
            // Also disables the convert-one button, since no row is selected after clearing.
            lsvSource.Items.Clear();
            rbbConvertOne.IsEnabled = false;
            wbContentView.Navigate("about:");
            txbOutput.Text = "";
        }

        // 入力ファイルリストの内容変更
        private void lsvSource_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Also fires when the list is cleared; the count check avoids reading a missing row.
            if (lsvSource.Items.Count > 0)
            {
                // 変換ボタンの有効化
                if (lsvSource.SelectedIndex >= 0)
                {
                    rbbConvertOne.IsEnabled = true;
                }
                else
                {
                    rbbConvertOne.IsEnabled = false;
                    return;
                }
                // HTML参照ボタン制御
                string strViewName;
                // Column 3 of the selected row holds the path; the matching .html is shown if it
                // exists, otherwise a blank page.
                strViewName = ExtReplaceToHTML(((string[])(lsvSource.SelectedValue))[3]);
                if (File.Exists(strViewName))
                {
                    FileInfo fi = new FileInfo(strViewName);
                    wbContentView.Navigate(new Uri(fi.FullName));
                }
                else
                {
                    wbContentView.Navigate("about:");
                }
                // 警告表示の制御
                string strContents = ((string[])(lsvSource.SelectedValue))[2];
                // Column 2 holds the notes from the last conversion, shown one per line.
                txbOutput.Text = strContents.Replace("\t", "\r\n  ");
            }
        }

        private void rbnReload_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing until a folder has been chosen or restored.
            if (strFolderPath != "")
            {
                readFiles(strFolderPath);
            }
        }

        /// <summary>
        /// Deletes each row's generated HTML and image folder, then resets its mark and notes.
        /// </summary>
        private void rbbRemoveAll_Click(object sender, RoutedEventArgs e)
        {
            if (lsvSource.Items.Count > 0)
            {
                int iCount = 0;
                txbOutput.Text = "";

                try
                {
                    for (int i = 0; i < lsvSource.Items.Count; i++)
                    {
                        string strFile = ((string[])(lsvSource.Items[i]))[3];
                        // Strips ".docx" (5 characters) and appends "_files", e.g. a\doc.docx
                        // becomes a\doc_files. This matches the name ConvertToHtml uses when
                        // output goes to the source folder.
                        string strFolder = strFile.Substring(0, strFile.Length - 5) + "_files";
                        strFile = ExtReplaceToHTML(strFile);
                        // html, フォルダー削除
                        if (File.Exists(strFile))
                            File.Delete(strFile);
                        if (Directory.Exists(strFolder))
                            Directory.Delete(strFolder, true);
                        ((string[])lsvSource.Items[i])[0] = UNCONVERTED;
                        ((string[])lsvSource.Items[i])[2] = NULLSTRING;
                        iCount++;
                    }
                    // The row arrays were changed in place, so Refresh is needed to show the reset
                    // marks.
                    lsvSource.Items.Refresh();
                    wbContentView.Navigate("about:");
                    stbRunState.Content = iCount + "個のファイルを変換できます。";
                }
                catch (Exception ex)
                {
                    // An exception stops the loop. Rows already reset in memory are not refreshed
                    // in the list.
                    MessageBox.Show(ex.ToString(), "エラー");
                    stbRunState.Content = "";
                }
            }
        }

        private void rbbUserRegistration_Click(object sender, RoutedEventArgs e)
        {
            RegistryCheck();
        }

        /// <summary>
        /// Returns the physical address of the first interface that is up, in enumeration order, or
        /// "" when none is. CheckSLMStatus compares this with the server's product_ref.
        /// </summary>
        private string GetMachineID()
        {
            NetworkInterface[] nifs = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface nif in nifs)
            {
                if (nif.OperationalStatus == OperationalStatus.Up)
                {
                    return nif.GetPhysicalAddress().ToString();
                }
            }
            return "";
        }

        /// <summary>
        /// With no stored key, opens the registration page with the machine ID. A prompt follows
        /// only when the due date is less than a month away; otherwise the current due date is
        /// shown.
        /// </summary>
        private void RegistryCheck() {
            // ライセンス取得案内ページ
            if (myLicense == "")
            {
                Process.Start("https://license.example/c3reg/?machineid=" + GetMachineID());
                Console.WriteLine("Before: " + GetMachineID());
            }

            DateTime dtNextMonth = DateTime.Today.AddMonths(1);
            if (dueDate < dtNextMonth)
            {
                this.Cursor = Cursors.Wait;
                string inputString;
                do
                {
                    inputString = Microsoft.VisualBasic.Interaction.InputBox(
                        "登録申請ページ(" + @"https://license.example/c3reg/" + ")に必要事項を記入し、ライセンスキーを取得してください(初回のみ)。" +
                        "\n" +
                        "表示された'KY'から始まるライセンスキーを入力してください。", "ライセンスキー", myLicense, -1, -1);
                    // InputBox returns "" on cancel, which ends the prompt; any other text not
                    // starting with "KY" asks again.
                    if (inputString == "")
                    {
                        // 中断
                        this.Cursor = null;
                        return;
                    }
                } while (!inputString.StartsWith("KY"));
                // CheckSLMStatus runs first and may set myLicense, so the failure message appears
                // only when no key was stored before or after the call.
                if (!CheckSLMStatus(inputString) && myLicense == "")
                { 
                        MessageBox.Show("登録できませんでした。提供者に連絡してください。", "警告");
                }
                this.Cursor = null;
                return;
            }
            MessageBox.Show("本ソフトの有効期限は、" + dueDate.ToLongDateString() + "です。", "情報");
        }

        /// <summary>
        /// Sends a blocking GET on the UI thread and reads the JSON reply into a Hashtable. Success
        /// needs "result" to contain "success" and "product_ref" to equal this machine's ID. On
        /// success the key, expiry and check value are saved; otherwise myParity is saved as -1.
        /// Network and parse exceptions reach the caller.
        /// </summary>
        public bool CheckSLMStatus(string licenseKey)
        {
            HttpClient client = new HttpClient();
            string strQuery = "?slm_action=slm_check&secret_key=YOUR_SECRET_KEY" + "&license_key=" + licenseKey ?? "";
            var ret = client.GetStringAsync(Properties.Settings.Default.myLicenseServer + strQuery);
            ret.Wait();

            var strJson = ret.Result;
            System.Web.Script.Serialization.JavaScriptSerializer json =
                new System.Web.Script.Serialization.JavaScriptSerializer();
            System.Collections.Hashtable hash = new System.Collections.Hashtable();
            hash = json.Deserialize<System.Collections.Hashtable>(strJson);

            Console.WriteLine("After: " + GetMachineID());
            // Both conditions must hold; a successful reply for a different machine is treated as
            // failure.
            if (hash["result"].ToString().IndexOf("success") >= 0 && hash["product_ref"].Equals(GetMachineID()))
            {
                myLicense = licenseKey;
                // Parses date_expiry with the current culture.
                dueDate = System.DateTime.Parse((string)hash["date_expiry"]);
                myParity = GetParityCheck(dueDate);
                Properties.Settings.Default.myLicense = myLicense;
                Properties.Settings.Default.myDueDate = dueDate;
                Properties.Settings.Default.myParity = myParity;
                Properties.Settings.Default.Save();
                stbRunState.Content = "使用期限: " + hash["date_expiry"];
                return true;
            }
            else
            {
                // The different-machine warning appears only for an ID mismatch; other failures
                // are silent here.
                if (!hash["product_ref"].Equals(GetMachineID()))
                {
                    MessageBox.Show("登録したときと異なるパソコンから使用しようとしています。", "警告");
                }
                myParity = -1;
                Properties.Settings.Default.myParity = myParity;
                Properties.Settings.Default.Save();
                return false;
            }
        }

        /// <summary>
        /// Adds the due date's ticks to weighted stored geometry and subtracts a number taken from
        /// a GUID. E.g. left 100, top 50, width 800, height 600 gives ticks + 200 + 150 + 800 +
        /// 1200 − g. Moving the window and saving changes the result, so every save must recompute
        /// it.
        /// </summary>
        private long GetParityCheck(DateTime dtDueDate)
        {
            // パリティチェック
            long l1 = (long)Properties.Settings.Default.myLeft;
            long l2 = (long)Properties.Settings.Default.myTop;
            long l3 = (long)Properties.Settings.Default.myWidth;
            long l4 = (long)Properties.Settings.Default.myHeight;
            long lGUID;
            // Strips hyphens, takes the eight characters from index 2, and keeps only their
            // decimal digits.
            string strGUID = System.Reflection.Assembly.GetExecutingAssembly().GetType().GUID.ToString().Replace("-", "");
            if (strGUID.Length > 10)
            {
                lGUID = long.Parse(System.Text.RegularExpressions.Regex.Replace(
                    strGUID.Substring(2, 8),
                    @"[^\d]", ""));
            }
            else
            {
                lGUID = 0;
            }
            return dtDueDate.Ticks + l1 * 2 + l2 * 3 + l3 + l4 * 2 - lGUID;
        }

        private void rbbPatentTalleNor_Click(object sender, RoutedEventArgs e)
        {
            // Opens the page in the default browser.
            Process.Start("https://license.example/");
        }

        private void rbbApplInfo_Click(object sender, RoutedEventArgs e)
        {
            // Opens the page in the default browser.
            Process.Start("https://license.example/tools/converter/");
        }

        private void rbtHelp_Click(object sender, RoutedEventArgs e)
        {
            // ヘルプブラウザ
            var iAsbly = System.Reflection.Assembly.GetEntryAssembly();
            string strPath = System.IO.Directory.GetParent(iAsbly.Location).ToString();
            // Same help page as at startup and in ExecuteHelp.
            wbContentView.Navigate(new Uri(strPath + @"\Readme.mht"));
        }

        private void TallenorConv_Drop(object sender, DragEventArgs e)
        {
            // A drop replaces the current list rather than adding to it.
            resetUI();
            var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths != null)
            {
                foreach (var path in paths)
                {
                    // Case-insensitive extension check, so ".DOCX" is accepted too.
                    if (string.Compare(System.IO.Path.GetExtension(path), ".docx", true) == 0)
                    {
                        // ファイル名だけ取得
                        string strFileName = Path.GetFileName(path);
                        if (!strFileName.StartsWith("~")) // テンポラリーファイルは除く
                        {
                            lsvSource.Items.Add(new string[] { UNCONVERTED, strFileName, NULLSTRING, path });
                        }
                    }
                }
                // 見つかったファイル件数出力
                if (lsvSource.Items.Count > 0)
                {
                    // Unlike readFiles, no status text is set when nothing usable was dropped.
                    stbRunState.Content = lsvSource.Items.Count + "個のファイルがあります。変換できます。";
                }
            }
        }

        private void TallenorConv_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Offers a copy effect only for file drops; other data shows no-drop.
            if (e.Data.GetDataPresent(DataFormats.FileDrop, true))
                e.Effects = DragDropEffects.Copy;
            else
                e.Effects = DragDropEffects.None;

            // Marked handled so the effect set here is not replaced by default handling.
            e.Handled = true;
        }
    }
}
