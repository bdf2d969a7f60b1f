/*
 * Drives the cashier-facing payment dialog shown by MpesaIntegration.showSales. Pay (button, F1 or
 * Enter) sends the redeem call. On code "200" the dialog swaps to a waiting view and starts a
 * BackgroundWorker that polls the status call every 10 seconds while it answers "202". Outcomes
 * end in setResultAndClose, which stores a status/message/amount JObject in res and closes the
 * host window, letting showSales hand res back to PerformTransaction. All request data comes from
 * the static MpesaIntegration.request and requestParam, which are set before the window opens.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MPesa;
using System.ComponentModel;

namespace MpesaIntegration
{
    /// <summary>
    /// Interaction logic for Tender.xaml
    /// </summary>
    public partial class Tender : UserControl
    {
        private const string AppName = "MPesa Wallet";
        /// <summary>
        /// Result JSON that showSales copies out once the window has closed.
        /// </summary>
        public JObject res;
        /// <summary>
        /// Set once redeem succeeds; it turns F1/Enter into a warning and Escape into the
        /// cancel-transaction path.
        /// </summary>
        private bool isPaymentInProgress = false;
        /// <summary>
        /// Polls the status call off the UI thread; it is created in Tender_Loaded, not in the
        /// constructor.
        /// </summary>
        BackgroundWorker worker;
        /// <summary>
        /// Set by the cancel path so the polling loop returns at its next check instead of posting
        /// again.
        /// </summary>
        bool isClosed = false;

        public Tender()
        {
            InitializeComponent();
        }

        private void Tender_Loaded(object sender, RoutedEventArgs e)
        {
            // The key handler is attached to the host window, which the control can reach only
            // once it is loaded into that window.
            Window.GetWindow(this).KeyDown += new KeyEventHandler(HandleKeyPress);
            // Fields are pre-filled from the static request, so request.customer must be non-null
            // here.
            txtCustName.Text = MPesa.MpesaIntegration.request.customer.name;
            txtMobileNumber.Text = MPesa.MpesaIntegration.request.customer.mobile;
            txtAmount.Text = MPesa.MpesaIntegration.request.Amount;
            worker = new BackgroundWorker();
            // Cancellation support lets btnCancel2_Click call CancelAsync, but DoWork observes the
            // stop through isClosed rather than CancellationPending.
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += new DoWorkEventHandler(worker_DoWork);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
        }

        /// <summary>
        /// Runs on the UI thread after DoWork finishes in any way, so the window also closes when
        /// the loop exits through isClosed.
        /// </summary>
        void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Window.GetWindow(this).Close();
        }

        /// <summary>
        /// Builds the same RequestAPI as Pay, then polls the status call. "200" records success,
        /// "202" waits 10 seconds and retries, and any other code ends as a failure with that
        /// reply's message. For example, replies 202, 202, 200 take about 20 seconds and succeed.
        /// </summary>
        void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            RequestAPI requestAPI = new RequestAPI();
            // Parsed with the current culture; null or empty becomes 0.0, and "150.50" becomes
            // 150.5 where '.' is the decimal separator.
            requestAPI.amount = double.Parse(string.IsNullOrEmpty(MPesa.MpesaIntegration.request.Amount) ? "0.0" : MPesa.MpesaIntegration.request.Amount);
            requestAPI.billId = string.IsNullOrEmpty(MPesa.MpesaIntegration.request.billId) ? "" : MPesa.MpesaIntegration.request.billId;
            requestAPI.customer = new Customer();
            requestAPI.customer.cardNo = string.IsNullOrEmpty(MPesa.MpesaIntegration.request.customer.cardNo) ? "" : MPesa.MpesaIntegration.request.customer.cardNo;
            requestAPI.customer.mobile = MPesa.MpesaIntegration.request.customer.mobile;
            requestAPI.customer.name = string.IsNullOrEmpty(MPesa.MpesaIntegration.request.customer.name) ? "" : MPesa.MpesaIntegration.request.customer.name;
            Service service = new Service();
            Service.log("Get Details for Request ID Request::::" + requestAPI.ToString());
            object obj;
            MPesa.Response response;
            while (true)
            {
                // Checked before every post, so a cancel takes effect at the next iteration, after
                // any 10-second sleep already under way.
                if (isClosed)
                {
                    e.Cancel = true;
                    return;
                }
                obj = service.PostCheckStatus(MPesa.MpesaIntegration.requestParam, requestAPI, "");
                try
                {
                    // The error JSON from Post, or any body that does not fit Response, throws
                    // here and ends the dialog as a failure.
                    response = JsonConvert.DeserializeObject<MPesa.Response>(obj.ToString());
                }
                catch (Exception ex)
                {
                    Service.log("Exception while validating Request ID:::" + ex.Message);
                    setResultAndClose(false, "IsRedeemable Failed");
                    return;
                }

                Service.log("Get Details for Request ID Response::::" + obj.ToString());
                // Only the status code drives the loop; amount and balance in the reply are not
                // used.
                if (response.status.code == "200")
                {
                    setResultAndClose(true, response.status.message);
                    return;
                }
                else if (response.status.code == "202")
                {
                    // Blocks only the worker thread, so the UI stays responsive and Escape can
                    // still cancel.
                    System.Threading.Thread.Sleep(10000);
                }
                else
                {
                    break;
                }
            }
            // Reached only through break, so response holds the non-200, non-202 reply whose
            // message is reported.
            setResultAndClose(false, response.status.message);
        }

        /// <summary>
        /// F1 and Enter pay, or warn once payment is in progress. Escape closes the dialog before
        /// payment and cancels the transaction after it starts.
        /// </summary>
        void HandleKeyPress(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F1 || e.Key == Key.Return)
            {
                if (isPaymentInProgress)
                {
                    MessageBox.Show("Payment in Progress", AppName, MessageBoxButton.OK, MessageBoxImage.Exclamation);

                }
                else
                {
                    // KeyEventArgs derives from RoutedEventArgs, so the key event can be passed
                    // straight to the click handler.
                    btnPay_Click(sender, e);
                }
            }
            if (e.Key == Key.Escape)
            {
                if (isPaymentInProgress)
                {
                    btnCancel2_Click(sender, e);
                }
                else
                {
                    btnCancel_Click(sender, e);
                }
            }
        }
        /// <summary>
        /// Builds, for example, {status:"failure", message:"Closed by Cashier", amount:""} from
        /// btnCancel_Click. res is set before the close, so showSales reads it after ShowDialog
        /// returns.
        /// </summary>
        private void setResultAndClose(bool sts, string message, string amount = "")
        {
            res = new JObject(
                        new JProperty("status", sts ? "success" : "failure"),
                        new JProperty("message", message),
                        new JProperty("amount", amount));

            // Invoke blocks the caller until the close has run on the UI thread, so from the
            // worker res is in place before DoWork returns; on the UI thread it runs directly.
            this.Dispatcher.Invoke(new Action(() =>
            {
                // Parent is the host Window, because the control is that window's Content.
                Window.GetWindow(Parent).Close();
            }), System.Windows.Threading.DispatcherPriority.Send); // Updating needs to be on UI thread.
        }

        /// <summary>
        /// Sends the redeem call. Only a "200" reply moves to the waiting view and starts polling;
        /// other codes show the message and leave the dialog open for another try.
        /// </summary>
        private void btnPay_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Service service = new Service();
                RequestAPI requestAPI = new RequestAPI();
                requestAPI.amount = double.Parse(string.IsNullOrEmpty(MPesa.MpesaIntegration.request.Amount) ? "0.0" : MPesa.MpesaIntegration.request.Amount);
                requestAPI.billId = string.IsNullOrEmpty(MPesa.MpesaIntegration.request.billId) ? "" : MPesa.MpesaIntegration.request.billId;
                requestAPI.customer = new Customer();
                requestAPI.customer.cardNo = string.IsNullOrEmpty(MPesa.MpesaIntegration.request.customer.cardNo) ? "" : MPesa.MpesaIntegration.request.customer.cardNo;
                requestAPI.customer.mobile = MPesa.MpesaIntegration.request.customer.mobile;
                requestAPI.customer.name = string.IsNullOrEmpty(MPesa.MpesaIntegration.request.customer.name) ? "" : MPesa.MpesaIntegration.request.customer.name;
                Service.log("Get Details for Request ID Request::::" + requestAPI.ToString());
                object obj = service.PostRedeemAmt(MPesa.MpesaIntegration.requestParam, requestAPI, "");
                MPesa.Response response = JsonConvert.DeserializeObject<MPesa.Response>(obj.ToString());
                Service.log("Get Details for Request ID Response::::" + obj.ToString());
                if (response.status.code == "200")
                {
                    switchDisplay(response);
                    isPaymentInProgress = true;
                    // RunWorkerAsync throws while the worker is busy, so the start is guarded.
                    if (!worker.IsBusy)
                    {
                        worker.RunWorkerAsync();
                    }

                }
                else
                {
                    MessageBox.Show(response.status.message, AppName, MessageBoxButton.OK, MessageBoxImage.Exclamation);

                }
            }
            catch (Exception ex)
            {
                Service.log("Exception while validating Request ID:::" + ex.Message);
                MessageBox.Show("Could Not connect to Mpesa", AppName, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                // A connection or parsing failure closes the dialog with a failure result instead
                // of allowing a retry.
                setResultAndClose(false, "IsRedeemable Failed");
            }

        }

        /// <summary>
        /// Hides the entry form and the Pay/Cancel buttons, and shows the cancel-transaction button
        /// and the waiting description.
        /// </summary>
        private void switchDisplay(MPesa.Response response)
        {
            lblCustName.Visibility = Visibility.Hidden;
            lblMobileNumber.Visibility = Visibility.Hidden;
            lblAmount.Visibility = Visibility.Hidden;
            txtAmount.Visibility = Visibility.Hidden;
            txtCustName.Visibility = Visibility.Hidden;
            txtMobileNumber.Visibility = Visibility.Hidden;
            img.Visibility = Visibility.Hidden;
            btnPay.Visibility = Visibility.Hidden;
            btnCancel.Visibility = Visibility.Hidden;
            labelFooter.Visibility = Visibility.Hidden;
            btnCancel2.Visibility = Visibility.Visible;
            lbl_desc.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Before payment starts nothing has been sent, so closing just reports a cashier
        /// cancellation.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            setResultAndClose(false, "Closed by Cashier");
        }

        /// <summary>
        /// Asks the service to cancel the pending payment. The dialog closes only on "200" or on an
        /// exception; otherwise the message is shown and polling continues.
        /// </summary>
        private void btnCancel2_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Service service = new Service();
                RequestAPI requestAPI = new RequestAPI();
                requestAPI.amount = double.Parse(string.IsNullOrEmpty(MPesa.MpesaIntegration.request.Amount) ? "0.0" : MPesa.MpesaIntegration.request.Amount);
                requestAPI.billId = string.IsNullOrEmpty(MPesa.MpesaIntegration.request.billId) ? "" : MPesa.MpesaIntegration.request.billId;
                requestAPI.customer = new Customer();
                requestAPI.customer.cardNo = string.IsNullOrEmpty(MPesa.MpesaIntegration.request.customer.cardNo) ? "" : MPesa.MpesaIntegration.request.customer.cardNo;
                requestAPI.customer.mobile = MPesa.MpesaIntegration.request.customer.mobile;
                requestAPI.customer.name = string.IsNullOrEmpty(MPesa.MpesaIntegration.request.customer.name) ? "" : MPesa.MpesaIntegration.request.customer.name;
                Service.log("Get Details for Request ID Request::::" + requestAPI.ToString());
                object obj = service.PostCancelAmt(MPesa.MpesaIntegration.requestParam, requestAPI, "");
                MPesa.Response response = JsonConvert.DeserializeObject<MPesa.Response>(obj.ToString());
                Service.log("Get Details for Request ID Response::::" + obj.ToString());
                if (response.status.code == "200")
                {
                    // isClosed is what the polling loop checks; CancelAsync alone would not stop
                    // it, because DoWork never reads CancellationPending.
                    isClosed = true;
                    if (worker.IsBusy)
                    {
                        worker.CancelAsync();
                    }
                    setResultAndClose(false, response.status.message);

                }
                else
                {
                    MessageBox.Show(response.status.message, AppName, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
            catch (Exception ex)
            {
                // On an exception, polling is also stopped and the dialog closes with a failure
                // result.
                isClosed = true;
                Service.log("Exception while validating Request ID:::" + ex.Message);
                MessageBox.Show("Could Not connect BrivoBex Loyalty", AppName, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                setResultAndClose(false, "IsRedeemable Failed");
            }
        }
    }
}
