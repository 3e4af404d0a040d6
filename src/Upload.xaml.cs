/*
 * Uploads a video file in three steps. A GET to a configured service asks for an upload URL, the
 * file is then streamed to that URL with an HTTP PUT on a background worker, and a second GET
 * tells the service the upload finished. Both service replies are XML: a Payload element holds the
 * result or an error message, and a HasError element flags failure. Filename must be set before
 * the upload button is pressed, because both the query strings and the file read use it. Progress
 * and messages go back to the label and progress bar through the controls' dispatchers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Linq.Expressions;
using System.Net;
using System.IO;
using System.Xml;
using System.ComponentModel;
using System.Threading;
using System.Windows.Threading;
using System.Configuration;

namespace LiveScreenCaptureSample
{
	/// <summary>
	/// Interaction logic for Upload.xaml
	/// </summary>
    public partial class Upload : Window
    {
        #region Fields

        /// <summary>
        /// Full path of the file to upload. It starts empty.
        /// </summary>
        private string _sFilename = "";

        public string Filename
        {
            get { return _sFilename; }
            set { _sFilename = value; }
        }
        #endregion

        /// <summary>
        /// Stays null until an upload gets past the first request, then is replaced on each
        /// attempt. Button_Click_1 checks for null before cancelling.
        /// </summary>
        private BackgroundWorker backgroundWorker = null;

        public Upload()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            UploadFile();
        }
      
        /// <summary>
        /// The first request runs synchronously on the UI thread, so the window waits for the
        /// service; only the PUT and the notification run on the worker.
        /// </summary>
        private void UploadFile()
        {
            // Each value is escaped so characters such as & or = in the user name, password or
            // file name cannot break the query string.
            string _sUser = Uri.EscapeDataString(txtUser.Text);
            string _sPass = Uri.EscapeDataString(txtPass.Password);
            // Removes the fixed folder prefix, so c:\gt-videos\a b.mp4 is sent as a%20b.mp4.
            // Replace is case-sensitive, so a differently cased prefix stays in the name.
            string _sFile = Uri.EscapeDataString(Filename.Replace(@"c:\gt-videos\", ""));

            // The ServiceBusUrl setting must end with a separator, because the operation name is
            // appended to it directly.
            string _sUrlUpload = ConfigurationManager.AppSettings["ServiceBusUrl"] + "UploadVideo?username={0}&pass={1}&filename={2}&appkey=YOUR_APP_KEY";
            _sUrlUpload = string.Format(_sUrlUpload, _sUser, _sPass, _sFile);

            string _sUrlNotify = ConfigurationManager.AppSettings["ServiceBusUrl"] + "NotifyUploadVideo?username={0}&pass={1}&filename={2}&appkey=YOUR_APP_KEY";
            _sUrlNotify = string.Format(_sUrlNotify, _sUser, _sPass, _sFile);

            // Receives the Payload URL, which the worker lambda captures as the PUT target.
            string _s3url = "";
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_sUrlUpload);

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();  
                Stream dataStream = response.GetResponseStream();
                StreamReader reader = new StreamReader(dataStream);

                string responseFromServer = reader.ReadToEnd();
                response.Close();

                using (XmlReader _oXmlReaderResponseDetails = XmlReader.Create(new StringReader(responseFromServer)))
                {
                    // The reader only moves forward, so Payload must come before HasError in the
                    // reply.
                    _oXmlReaderResponseDetails.ReadToFollowing("Payload");
                    _s3url = _oXmlReaderResponseDetails.ReadElementContentAsString();
                    _oXmlReaderResponseDetails.ReadToFollowing("HasError");
                    string _sHasError = _oXmlReaderResponseDetails.ReadElementContentAsString();

                    // On an error reply, Payload holds the message instead of a URL and is shown
                    // as it is. Convert.ToBoolean throws for text other than true or false, and
                    // the catch below shows that message.
                    if (Convert.ToBoolean(_sHasError))
                    {
                        lblMsg.Content = _s3url;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                lblMsg.Content = ex.Message;
                return;
            }

            // Disabled so a second upload cannot start; the worker's failure paths enable it
            // again.
            btnUpload.IsEnabled = false;
            backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.DoWork += (s, args) =>
            {
                try
                {
                    BackgroundWorker worker = s as BackgroundWorker;
                    WebRequest uploadRequest = WebRequest.Create(_s3url);
                    uploadRequest.Method = "PUT";
                    // With no timeout, a large file is not cut off partway through.
                    uploadRequest.Timeout = Timeout.Infinite;
                    using (FileStream file = File.OpenRead(Filename))
                    {
                        uploadRequest.ContentType = "application/octet-stream";
                        // The length is set before GetRequestStream, so the loop must write
                        // exactly this many bytes.
                        uploadRequest.ContentLength = file.Length;

                        var stream = uploadRequest.GetRequestStream();
                        byte[] buffer = new byte[1024];

                        int _r = 0, _readOffset = 0;

                        // Reads 1024-byte chunks. For a 3000-byte file the reads are 1024, 1024
                        // and 952, and _readOffset becomes 1024, 2048 and 3000.
                        while ((_r = file.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Checked between chunks, so cancelling leaves the worker without
                            // reading a response or sending the notification.
                            if (worker.CancellationPending)
                            {
                                return;
                            }

                            _readOffset += _r;
                            stream.Write(buffer, 0, _r);
                            updateProgressBar(bar, 0, file.Length, _readOffset, lblMsg, "kb", Filename);
                        }

                        stream.Flush();
                        stream.Close();  
                    }

                    try
                    {
                        // The PUT response is only logged. An HTTP error status raises
                        // WebException instead.
                        using (WebResponse uploadResponse = uploadRequest.GetResponse())
                        {
                            Console.WriteLine(((HttpWebResponse)uploadResponse).StatusDescription);

                            using (var stream = uploadResponse.GetResponseStream())
                            {
                                using (StreamReader sr = new StreamReader(stream))
                                {
                                    var sResult = sr.ReadToEnd();
                                    Console.WriteLine(sResult);
                                }
                            }
                        }
                    }
                    catch (WebException ex)
                    {
                        // With no response, such as on a failed connection, the outer catch shows
                        // the message and enables the button again.
                        if (ex.Response == null)
                            throw;

                        // The error body from the upload host replaces the progress text in the
                        // label.
                        StreamReader _oSr = new StreamReader(ex.Response.GetResponseStream());
                        string msg = _oSr.ReadToEnd();

                        lblMsg.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                        delegate() {
                            lblMsg.Content = msg;
                            btnUpload.IsEnabled = true;
                        }));

                        return;
                    }

                    // Runs only after the PUT succeeded, with the same escaped user, password and
                    // file name.
                    var _oNotifyRequest = (HttpWebRequest)WebRequest.Create(_sUrlNotify);
                    var _oNotifyResponse = (HttpWebResponse)_oNotifyRequest.GetResponse();
                    Stream notifyDataStream = _oNotifyResponse.GetResponseStream();
                    StreamReader notifyReader = new StreamReader(notifyDataStream);

                    var notifyResponseFromServer = notifyReader.ReadToEnd();
                    _oNotifyResponse.Close();

                    using (XmlReader _oXmlReaderResponseDetails = XmlReader.Create(new StringReader(notifyResponseFromServer)))
                    {
                        _oXmlReaderResponseDetails.ReadToFollowing("Payload");
                        var _sNotifyPayload = _oXmlReaderResponseDetails.ReadElementContentAsString();
                        _oXmlReaderResponseDetails.ReadToFollowing("HasError");
                        string _sNotifyHasError = _oXmlReaderResponseDetails.ReadElementContentAsString();

                        if (Convert.ToBoolean(_sNotifyHasError))
                        {
                            // Turned into an exception so the outer catch shows the payload and
                            // enables upload again.
                            throw new Exception(_sNotifyPayload);
                        }
                    }
                   
                    lblMsg.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                       delegate()
                       {
                           lblMsg.Content = "Upload Completo!";
                       }));

                    // On success only the cancel button's text changes; the upload button stays
                    // disabled.
                    btnCancel.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                       delegate()
                       {
                           btnCancel.Content = "Sair";
                       }));
                }
                catch (Exception ex)
                {
                    lblMsg.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                       delegate() {
                           lblMsg.Content = ex.Message;
                       }));

                    btnUpload.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                       delegate()
                       {
                           btnUpload.IsEnabled = true;
                       }));
                }
            };

            backgroundWorker.RunWorkerAsync();
        }
      
        /// <summary>
        /// Called from the worker thread for every chunk. BeginInvoke queues the update on the UI
        /// thread without waiting for it to run.
        /// </summary>
        private void updateProgressBar(System.Windows.Controls.ProgressBar bar, long min, long max, long value, Label label, string labelPostFix, string filepath)
        {
            bar.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                new DispatcherOperationCallback(delegate
                {
                    bar.Minimum = min;

                    bar.Maximum = max;

                    bar.Value = value;

                    if (label != null)
                    {
                        // Shows whole kilobytes with thousands separators: value 2048 and max
                        // 1536000 give "2 / 1,500 kb". Int32.MinValue and Int32.MaxValue are shown
                        // as 0.
                        string s = string.Format("{0} / {1} {2}",
                            value == Int32.MinValue ? "0" : (value / 1024).ToString("#,0"),
                            max == Int32.MaxValue ? "0" : (max / 1024).ToString("#,0"),
                            labelPostFix);
                        // Adds only the file's name, without its folder.
                        if (!String.IsNullOrEmpty(filepath))
                            s += string.Format(" ({0})", new FileInfo(filepath).Name);
                        label.Content = s;                        
                    }

                    return null;
                }),
                null
            );
        }

        /// <summary>
        /// CancelAsync only sets the flag that the upload loop checks, so the worker may still be
        /// running when the window closes.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            if (backgroundWorker != null)
            {
                if (backgroundWorker.IsBusy)
                {
                    backgroundWorker.CancelAsync();
                    backgroundWorker.Dispose();
                }
            }
            Close();
        }
    }
}
