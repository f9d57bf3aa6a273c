/*
 * Puts the application in the notification area through a WinForms NotifyIcon held by a WPF
 * control, whose context menu has an alerts submenu, an open entry and an exit entry. Menu clicks
 * and a double-click on the icon become the CallCloseApp and CallShowApp events, which are invoked
 * directly, so each needs a subscriber before the icon is used. Callers report alerts through
 * addAlert, which updates the tooltip, pops a balloon and appends the alert to the submenu;
 * clearAlerts puts the submenu and tooltip back to their starting state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using UserControl = System.Windows.Controls.UserControl;
using ContextMenu = System.Windows.Forms.ContextMenuStrip;
using MenuItem = System.Windows.Forms.ToolStripMenuItem;
using Application = System.Windows.Application;

namespace SystemCare.Views
{
    /// <summary>
    /// Lógica interna para IconView.xaml
    /// </summary>
    public partial class IconView : UserControl
    {
        private NotifyIcon nIcon;
        /// <summary>
        /// Menu attached to the tray icon; its entry order is fixed when createIconMenuStructure
        /// builds it.
        /// </summary>
        public ContextMenu contextMenu1;
        
        public event CloseApplicationEvent CallCloseApp;
        public event ShowApplicationEvent CallShowApp;

        public IconView()
        {
            InitializeComponent();

            nIcon = new NotifyIcon();
            contextMenu1 = new ContextMenu();

            createIconMenuStructure();
        }

        public void createIconMenuStructure()
        {
            // The alerts submenu must stay the first entry, because AddAlertContextMenu and
            // ClearAlertContextMenu reach it as Items[0].
            MenuItem alertsMenu = new MenuItem("&Alertas");
            alertsMenu.DropDownItems.Add("Configurar Alertas", null, new EventHandler(menuOpenAlerts_Click));
            contextMenu1.Items.Add(alertsMenu);
            contextMenu1.Items.Add("Abrir &Sollelor System Care", null, new EventHandler(menuOpenSystemCare_Click));
            contextMenu1.Items.Add("S&air", null, new EventHandler(menuCloseSystemCare_Click));

            nIcon.Icon = Resource1.AppIcon;
            nIcon.Visible = true;
            nIcon.Text = "Não há novos alertas";

            
            // The start-up balloon shows only while the TrayAlert setting is true; setting it
            // false and saving means it appears on one launch, not on every launch.
            if (SystemCare.Properties.Settings.Default.TrayAlert == true)
            {
                // 5000 is the balloon timeout in milliseconds, as ShowBalloonTip takes it.
                nIcon.ShowBalloonTip(5000, "Alerta", "O Sollelor System Care foi iniciado. Você pode consultar os alertas clicando aqui", ToolTipIcon.Info);
                SystemCare.Properties.Settings.Default.TrayAlert = false;
                SystemCare.Properties.Settings.Default.Save();
            }

            nIcon.ContextMenuStrip = contextMenu1;
            nIcon.DoubleClick += new EventHandler(menuOpenSystemCare_Click);
        }


        /// <summary>
        /// Raises CallCloseApp, not CallShowApp, both for the open entry and for a double-click on
        /// the icon.
        /// </summary>
        private void menuOpenSystemCare_Click(object sender, EventArgs e)
        {
            CallCloseApp();
        }

        private void menuCloseSystemCare_Click(object sender, EventArgs e)
        {
            // Hiding the icon before shutdown takes it out of the notification area at once
            // instead of leaving it until the shell notices the process has gone.
            nIcon.Visible = false;
            Application.Current.Shutdown();
        }

        private void menuOpenAlerts_Click(object sender, EventArgs e)
        {
            // Raises CallShowApp with 2 for the configure entry and for every alert entry added
            // later.
            CallShowApp(2);
        }

        /// <summary>
        /// Appends an entry captioned with the alert under the alerts submenu; clicking it does the
        /// same as the configure entry.
        /// </summary>
        private void AddAlertContextMenu(string AlertCaption)
        {
            MenuItem AlertsMenuItem = (MenuItem)contextMenu1.Items[0];
            AlertsMenuItem.DropDownItems.Add(AlertCaption, null, new EventHandler(menuOpenAlerts_Click));
        }

        private void ClearAlertContextMenu()
        {
            // Clearing drops the configure entry too, so it is added back to keep the submenu as
            // createIconMenuStructure built it.
            MenuItem AlertsMenuItem = (MenuItem)contextMenu1.Items[0];
            AlertsMenuItem.DropDownItems.Clear();
            AlertsMenuItem.DropDownItems.Add("Configurar Alertas", null, new EventHandler(menuOpenAlerts_Click));
        }

        public void addAlert(string alert, int alertsCount)
        {
            string strAlerts = " Alertas";
            // alertsCount only shapes the tooltip: 1 gives "Há 1 Alerta", while any other value,
            // zero included, takes the plural, so 3 gives "Há 3 Alertas".
            if (alertsCount == 1)
            {
                strAlerts = " Alerta";
            }
            nIcon.Text = "Há " + alertsCount.ToString() + strAlerts;
            nIcon.ShowBalloonTip(5000, "Alerta", alert, ToolTipIcon.Info);
            // Each call adds one more submenu entry, even for a caption already present, until
            // clearAlerts runs.
            AddAlertContextMenu(alert);
        }

        public void clearAlerts()
        {
            ClearAlertContextMenu();
            nIcon.Text = "Não há novos alertas";
        }
    }
}
