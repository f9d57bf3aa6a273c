using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using UserControl = System.Windows.Controls.UserControl;
using ContextMenu = System.Windows.Forms.ContextMenu;
using MenuItem = System.Windows.Forms.MenuItem;
using Application = System.Windows.Application;

namespace SystemCare.Views
{
    /// <summary>
    /// Lógica interna para IconView.xaml
    /// </summary>
    public partial class IconView : UserControl
    {
        private NotifyIcon nIcon;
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
            // ClearAlertContextMenu reach it as MenuItems[0].
            System.Windows.Forms.MenuItem alertsMenu = new MenuItem("&Alertas");
            alertsMenu.MenuItems.Add(new MenuItem("Configurar Alertas", new EventHandler(menuOpenAlerts_Click)));
            contextMenu1.MenuItems.Add(alertsMenu);
            contextMenu1.MenuItems.Add("Abrir &Sollelor System Care", new EventHandler(menuOpenSystemCare_Click));
            contextMenu1.MenuItems.Add("S&air", new EventHandler(menuCloseSystemCare_Click));

            nIcon.Icon = Resource1.AppIcon;
            nIcon.Visible = true;
            nIcon.Text = "Não há novos alertas";

            
            // The startup balloon shows once, because the flag is cleared and saved right away.
            if (SystemCare.Properties.Settings.Default.TrayAlert == true)
            {
                nIcon.ShowBalloonTip(5000, "Alerta", "O Sollelor System Care foi iniciado. Você pode consultar os alertas clicando aqui", ToolTipIcon.Info);
                SystemCare.Properties.Settings.Default.TrayAlert = false;
                SystemCare.Properties.Settings.Default.Save();
            }

            nIcon.ContextMenu = contextMenu1;
            // Double-clicking the icon does the same as the open menu entry.
            nIcon.DoubleClick += new EventHandler(menuOpenSystemCare_Click);
        }


        /// <summary>
        /// Needs a CallCloseApp subscriber; invoking the event with none throws
        /// NullReferenceException.
        /// </summary>
        private void menuOpenSystemCare_Click(object sender, EventArgs e)
        {
            CallCloseApp();
        }

        private void menuCloseSystemCare_Click(object sender, EventArgs e)
        {
            // Hidden first so the icon does not linger in the tray.
            nIcon.Visible = false;
            Application.Current.Shutdown();
        }

        private void menuOpenAlerts_Click(object sender, EventArgs e)
        {
            CallShowApp(2);
        }

        private void AddAlertContextMenu(string AlertCaption)
        {
            System.Windows.Forms.MenuItem AlertsMenuItem = contextMenu1.MenuItems[0];
            AlertsMenuItem.MenuItems.Add(AlertCaption, new EventHandler(menuOpenAlerts_Click));
        }

        private void ClearAlertContextMenu()
        {
            System.Windows.Forms.MenuItem AlertsMenuItem = contextMenu1.MenuItems[0];
            AlertsMenuItem.MenuItems.Clear();
            // Clearing also removes the configure entry, so it is added back as the first item.
            AlertsMenuItem.MenuItems.Add(new MenuItem("Configurar Alertas", new EventHandler(menuOpenAlerts_Click)));
        }

        /// <summary>
        /// Captions accumulate in the alerts submenu until clearAlerts.
        /// </summary>
        public void addAlert(string alert, int alertsCount)
        {
            string strAlerts = " Alertas";
            // Singular only when the count is exactly 1, e.g. "Há 1 Alerta" versus "Há 0 Alertas".
            if (alertsCount == 1)
            {
                strAlerts = " Alerta";
            }
            nIcon.Text = "Há " + alertsCount.ToString() + strAlerts;
            nIcon.ShowBalloonTip(5000, "Alerta", alert, ToolTipIcon.Info);
            AddAlertContextMenu(alert);
        }

        public void clearAlerts()
        {
            ClearAlertContextMenu();
            nIcon.Text = "Não há novos alertas";
        }
    }
}
