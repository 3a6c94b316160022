/*
 * Keeps a process-wide list of orders for one terminal id. At start it loads the last saved copy
 * from the user's application data folder, then fetches a fresh JSON list from a configured URL
 * ten seconds later and once a minute after that. Each successful download replaces Orders,
 * overwrites the saved copy and raises OrdersUpdated with a null sender and null arguments.
 * Changing the id starts a download at once on a new thread. Without an OrderListUrl setting or an
 * id, nothing is downloaded and Orders keeps what was loaded from disk, or stays null.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Configuration;
using KKMCommon.Models;
using Newtonsoft.Json;
using NLog;

namespace KKMAgent.OrderList
{
    public class OrderInfo
    {
        public string Type;
        public string Code;
        public string Address;
        public string Delivery;
        public string Prepare;
        public string clear_sum;
        public string payment_type;
        public string blank_print;
        
        public OrderProduct[] Products;
    }

    public class OrderProduct
    {
        public string Title;
        public int Count;
    }

    public static class OrderListManager
    {
        private const int m_timerPeriodMinutes = 1;
        /// <summary>
        /// Stays empty unless the setting is present, and an empty value makes UpdateOrdersList
        /// return without downloading.
        /// </summary>
        static string m_OrderListUrl = "";
        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private static System.Threading.Timer _Timer;
        // One download at a time, so the list for the current id is the one kept.
        private static readonly object _UpdateLock = new object();

        private static string _KkmId;


        public static OrderInfoTable[] Orders { get; private set; }

        public static event EventHandler OrdersUpdated;

        public static void StartUpdateTimer(string kkmId)
        {
            if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["OrderListUrl"]) && 
                ConfigurationManager.AppSettings["OrderListUrl"] != "")
            {
                m_OrderListUrl = ConfigurationManager.AppSettings["OrderListUrl"];
            }

            _KkmId = kkmId;

            LoadSavedData();
            // The first tick comes 10 seconds after start, so the list loaded from disk is the one
            // in use until then; the state argument is not read by UpdateOrdersList.
            _Timer = new System.Threading.Timer(UpdateOrdersList, true, TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(m_timerPeriodMinutes));
        }

        public static void SetKkmId(string kkmId)
        {
            if (kkmId != _KkmId)
            {
                _KkmId = kkmId;

                // The download runs off the caller's thread and waits on _UpdateLock if a timed
                // download is already running.
                new Thread(_ =>
                {
                    UpdateOrdersList(null);
                }).Start();
            }
        }

        private static void UpdateOrdersList(object state)
        {
            if (string.IsNullOrEmpty(_KkmId))
            {
                return;
            }

            if (m_OrderListUrl == "")
            {
                return;
            }

            lock (_UpdateLock)
            {
                try
                {
                    // The URL setting is a format string with the id in place of {0}, so a setting
                    // of "orders/{0}" with id "7" gives "orders/7".
                    string url = String.Format(m_OrderListUrl, _KkmId);
                    using (WebClient wc = new WebClient())
                    {
                        byte[] mBinData = wc.DownloadData(url);
                        string sData = Encoding.UTF8.GetString(mBinData);

                        // Orders is assigned before the file is written, so if the save throws,
                        // the new list stays in memory, a warning is logged and OrdersUpdated is
                        // not raised.
                        Orders = JsonConvert.DeserializeObject<OrderInfoTable[]>(sData);

                        SaveToFile(sData);
                    }

                    OrdersUpdated?.Invoke(null, null);

                }
                catch (Exception ex)
                {
                    Logger.Warn("Error read orders list " + ex.Message);
                }
            }
        }

        private static void LoadSavedData()
        {
            try
            {
                string sFile = GetSaveFilePath();
                if (File.Exists(sFile))
                {
                    using (var sr = new StreamReader(sFile, Encoding.UTF8))
                    {
                        // A missing or unreadable file leaves Orders as it was, which is null on a
                        // first start.
                        Orders = JsonConvert.DeserializeObject<OrderInfoTable[]>(sr.ReadToEnd());
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Error load saved orders list " + ex.Message);
            }
        }

        private static void SaveToFile(string sData)
        {
            using (var sr = new StreamWriter(GetSaveFilePath(), false, Encoding.UTF8))
            {
                sr.Write(sData);
            }
        }

        private static string GetSaveFilePath()
        {
            string sAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string sDir = Path.Combine(sAppData, "KKMAgent");
            if (!Directory.Exists(sDir))
            {
                Directory.CreateDirectory(sDir);
            }

            // The file holds the downloaded JSON text unchanged.
            return Path.Combine(sDir, "orders.xml");
        }
    }
}
