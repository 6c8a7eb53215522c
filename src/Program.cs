/*
 * Runs a single-instance tray application that subscribes to a Pusher channel and passes each
 * "Print" event to ClassDocs.parseData. Main connects synchronously before it starts the message
 * loop with a tray context that has no form. The static stated field links the parts: the
 * connection callback writes it and the tray balloon reads it.
 */
using ESC_POS_USB_NET.Printer;
using PrintServerV2.Properties;
using PusherClient;
using System;
using System.Configuration;
using System.Diagnostics;
using System.Windows.Forms;

namespace PrintServerV2
{
    static class Program
    {
        /// <summary>
        /// Written by Pusher_ConnectionStateChanged and read by the tray; it holds the enum's
        /// default value until the first event.
        /// </summary>
        public static ConnectionState stated;
        [STAThread]
        static void Main()

        {
            string processName = Process.GetCurrentProcess().ProcessName;
            // The result includes this process, so a count above one means another process with
            // the same name is running.
            Process[] instances = Process.GetProcessesByName(processName);

            if (instances.Length > 1)
            {
                MessageBox.Show("This application is already running.");
                return;
            }

            var options = new PusherOptions
            {
                Encrypted = true,
                Cluster = "us2"
            };

            var pusher = new Pusher("YOUR_PUSHER_APP_KEY", options);

            pusher.ConnectionStateChanged += Pusher_ConnectionStateChanged;
            pusher.Error += Pusher_Error;

            // Blocks until the subscription completes. With Domain "shop" and PrintUuid "a1" the
            // channel is "PrintPos-shop-a1"; a missing setting makes Get return null and the
            // ToString call throw.
            var channel = pusher.SubscribeAsync("PrintPos-" + ConfigurationManager.AppSettings.Get("Domain").ToString() + "-" + ConfigurationManager.AppSettings.Get("PrintUuid").ToString()).GetAwaiter().GetResult();

            channel.Bind("Print", (PusherEvent eventData) => {
                ClassDocs.parseData(eventData);
            });

            // A failed first connect is swallowed so the tray still starts and can report the
            // state.
            try
            {
                // Waits on this thread, so Application.Run below runs on the STA main thread.
                pusher.ConnectAsync().GetAwaiter().GetResult();
            }
            catch (Exception) { }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Registers the print: protocol on the first run. Its confirmation box is the first
            // window, so it comes after the two calls above and on the thread that runs the
            // message loop, the one that Application.Exit stops under Mono.
            ClassDocs.CreateProtocol();
            // There is no main form, so the context's tray icon keeps the loop running until
            // Application.Exit.
            Application.Run(new MyApplicationContext());
        }

        /// <summary>
        /// Only logs and stores the state; the balloon text is refreshed on the next double-click.
        /// </summary>
        static void Pusher_ConnectionStateChanged(object sender, ConnectionState state)
        {
            Console.WriteLine("Connection state: " + state);
            stated = state;
        }

        static void Pusher_Error(object sender, PusherException error)
        {
            Console.WriteLine("Pusher error: " + error);
        }

        private class MyApplicationContext : ApplicationContext
        {
            private NotifyIcon TrayIcon;
            private ContextMenuStrip TrayIconContextMenu;
            private ToolStripMenuItem CloseMenuItem;
            private ToolStripMenuItem RestartMenuItem;
            private ToolStripMenuItem OpenDrawerItem;
            /// <summary>
            /// Registers the exit handler first so every exit hides the icon; the icon is shown
            /// only once its menu exists.
            /// </summary>
            public MyApplicationContext()
            {
                Application.ApplicationExit += new EventHandler(this.OnApplicationExit);
                InitializeComponent();
                TrayIcon.Visible = true;
            }
            /// <summary>
            /// The balloon text set here captures stated at construction time; the double-click
            /// handler refreshes it.
            /// </summary>
            private void InitializeComponent()
            {

                TrayIcon = new NotifyIcon();
                TrayIcon.BalloonTipIcon = ToolTipIcon.Info;
                TrayIcon.BalloonTipText = "Estado: " + Program.stated;
                TrayIcon.BalloonTipTitle = "PrintServer";
                TrayIcon.Icon = Resources.AppIcon;
                TrayIcon.DoubleClick += TrayIcon_DoubleClick;

                TrayIconContextMenu = new ContextMenuStrip();
                CloseMenuItem = new ToolStripMenuItem();
                RestartMenuItem = new ToolStripMenuItem();
                OpenDrawerItem = new ToolStripMenuItem();
                TrayIconContextMenu.SuspendLayout();
                TrayIconContextMenu.Items.AddRange(new ToolStripItem[] { RestartMenuItem, CloseMenuItem, OpenDrawerItem });
                TrayIconContextMenu.Name = "TrayIconContextMenu";
                TrayIconContextMenu.Size = new System.Drawing.Size(153, 70);

                RestartMenuItem.Name = "Reiniciar Servicio";
                RestartMenuItem.Size = new System.Drawing.Size(152, 22);
                RestartMenuItem.Text = "Reiniciar Servicio";
                RestartMenuItem.Click += RestartMenuItem_Click;

                CloseMenuItem.Name = "CloseMenuItem";
                CloseMenuItem.Size = new System.Drawing.Size(152, 22);
                CloseMenuItem.Text = "Cerrar Programa";
                CloseMenuItem.Click += new System.EventHandler(this.CloseMenuItem_Click);

                OpenDrawerItem.Name = "Abrir Gaveta";
                OpenDrawerItem.Size = new System.Drawing.Size(152, 22);
                OpenDrawerItem.Text = "Abrir Gaveta";
                OpenDrawerItem.Click += new System.EventHandler(this.OpenDrawer);

                TrayIconContextMenu.ResumeLayout(false);
                TrayIcon.ContextMenuStrip = TrayIconContextMenu;
            }
            void OnApplicationExit(object sender, EventArgs e)
            {
                // Hiding it removes the icon from the tray instead of leaving it behind after the
                // process ends.
                TrayIcon.Visible = false;
            }
            /// <summary>
            /// Rebuilds the balloon from stated and shows it. For example, Disconnected gives the
            /// Error icon and the text "Estado: Disconnected".
            /// </summary>
            private void TrayIcon_DoubleClick(object sender, EventArgs e)
            {
                // A state not listed below keeps the previous icon.
                if (Program.stated == ConnectionState.Connecting)
                {
                    TrayIcon.BalloonTipIcon = ToolTipIcon.Info;
                }
                else if (Program.stated == ConnectionState.Connected)
                {
                    TrayIcon.BalloonTipIcon = ToolTipIcon.None;
                }
                else if (Program.stated == ConnectionState.WaitingToReconnect)
                {
                    TrayIcon.BalloonTipIcon = ToolTipIcon.Warning;
                }
                else if (Program.stated == ConnectionState.Disconnected)
                {
                    TrayIcon.BalloonTipIcon = ToolTipIcon.Error;
                }
                TrayIcon.BalloonTipText = "Estado: " + Program.stated;
                TrayIcon.ShowBalloonTip(2000);
            }
            private void CloseMenuItem_Click(object sender, EventArgs e)
            {
                // Button2 makes No the default, so pressing Enter does not close; Exit raises
                // ApplicationExit, which hides the icon.
                if (MessageBox.Show("Seguro que quieres cerrar la aplicación?. Si cierras esta aplicación no se podrá imprimir.", "Estas Seguro?", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    Application.Exit();
                }
            }

            private void RestartMenuItem_Click(object sender, EventArgs e)
            {
                // No is the default; Restart ends this process and starts a new one that
                // reconnects through Main.
                if (MessageBox.Show("Seguro que quieres reiniciar la aplicación?. Estará unos segundos sin recibir impresiones.", "Estas Seguro?", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    Application.Restart();
                }
            }
            /// <summary>
            /// Opens the drawer on the printer named by the Print-Caja-1 setting, using code page
            /// IBM860. OpenDrawer only buffers the command and PrintDocument sends it.
            /// </summary>
            private void OpenDrawer(object sender, EventArgs e)
            {
                Printer p = new Printer(ConfigurationManager.AppSettings["Print-Caja-1"], "IBM860");
                p.OpenDrawer();
                p.PrintDocument();
            }
        }

    }
}
