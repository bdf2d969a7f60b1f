/*
 * Runs one wallet payment for a POS caller and returns its outcome as JSON text.
 * PerformTransaction parses the request into static fields, opens the data layer, loads
 * credentials through Service and starts a thread that shows the Tender control in a modal window.
 * The calling thread spins on the volatile Notclosed flag until showSales copies Tender.res into
 * res and clears the flag. Tender and Service read the static request, requestParam and pd, so
 * these must be set before the thread starts.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MpesaIntegration;
namespace MPesa
{
   public class MpesaIntegration
    {

        public static RequestParam requestParam;

       public static payConnectDatalayer.payConnectDatalayer pd;
        private Service service;
        public static JObject res;




        public static string mobile;
        public static volatile bool Notclosed;
        public static Request request;
        public MpesaIntegration()
        {
            res = new JObject();
        }
        public string PerformTransaction(string json)
        {
             request = JsonConvert.DeserializeObject<Request>(json);
            pd = new payConnectDatalayer.payConnectDatalayer(request.ProductName, false);
            service = new Service();
            requestParam = service.FetchParamValues(request.isClientOffline);

           
            Notclosed = true;
            mobile = request.customer.mobile;
            Thread thread = new Thread(showSales);
            // WPF windows require a single-threaded apartment, hence a dedicated STA thread for
            // the dialog.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            do
            {
            } while (Notclosed);
            Service.log("Final response to POS on Tender::::" + res.ToString());
            return res.ToString();
        }

        public void showSales()
        {


            Tender tender = new Tender();
            
            var window = new Window
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                WindowStyle = WindowStyle.None,
                Title = "EvveVo MPesa Wallet Integration",               
                ResizeMode = ResizeMode.NoResize,
                Height = 450,
                Width = 400,
                SizeToContent = SizeToContent.Manual,
                Content = tender,
                Focusable = true              
            };
            window.Activate();
            window.Focus();
            window.ShowDialog();
            res = tender.res;
            Notclosed = false;

        }
    }
}
