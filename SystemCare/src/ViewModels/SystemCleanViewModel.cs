/*
 * Backs the cleanup screen: a tree of tri-state check options, commands to measure and to run the
 * cleaning, a progress bar, and a status item for the diagnosis. Checking a node spreads through
 * the tree. Each change reaches propChangedHandler, which enables the start button and sets or
 * clears the placeholder size text. Both commands show an indeterminate progress bar and pass a
 * work handler and a completion handler to ProgBarVM.RunProgressBar. Cleaning asks before killing
 * a running browser and calls Clean.Cleaner for each checked leaf. The same Cleaner methods called
 * with true give the sizes written onto each node. Nodes are found by their display names, so the
 * labels built in the constructor must match the strings tested later.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Collections.ObjectModel;
using System.Windows;
using System.Threading;

namespace SystemCare.ViewModels
{
    public class SystemCleanViewModel : ViewModelBase
    {

        private ObservableCollection<CleanPropViewModel> __fProps;
        public ObservableCollection<CleanPropViewModel> CleanProps
        {
            get
            {
                return __fProps;
            }
            set
            {
                __fProps = value;
                OnPropertyChanged("CleanProps");
            }
        }

        /// <summary>
        /// ProgBarVM is created first because the progress properties below read and write it
        /// directly.
        /// </summary>
        public SystemCleanViewModel() : base()
        {
            ProgBarVM = new ProgressBarViewModel();

            StartCleanButtonEnabled = false;

            // The tree is Limpar Tudo, then the browser and system-files categories, then three
            // browsers with three leaves each. Leaf names are passed to the Cleaner calls as they
            // are.
            CleanPropViewModel br = new CleanPropViewModel("Limpar Tudo", "-") { IsInitiallySelected = true, Children = { new CleanPropViewModel("Excluir Dados de Navegadores", "-")
                        { 
                            Children={ new CleanPropViewModel("Internet Explorer","-") 
                                { 
                                    Children = { new CleanPropViewModel("Cache","-"), 
                                                 new CleanPropViewModel("Histórico","-"), 
                                                 new CleanPropViewModel("Cookies","-")
                                               }
                                },
                                new CleanPropViewModel("Google Chrome","-") 
                                { 
                                     Children = { new CleanPropViewModel("Cache","-"), 
                                                 new CleanPropViewModel("Histórico","-"), 
                                                 new CleanPropViewModel("Cookies","-"), 
                                               }
                                },
                                 new CleanPropViewModel("Firefox","-") 
                                { 
                                     Children = { new CleanPropViewModel("Cache","-"), 
                                                 new CleanPropViewModel("Histórico e Bookmarks","-"), 
                                                 new CleanPropViewModel("Cookies","-"), 
                                               }
                                }
                              }
                        },
                new CleanPropViewModel("Limpar Arquivos do Sistema", "-") }};

            // Must run after the tree is complete. It links each child to its parent so that check
            // states roll up, and it attaches propChangedHandler.
            br.Initialize(new PropertyChangedEventHandler(propChangedHandler));
            CleanProps = new ObservableCollection<CleanPropViewModel>() { br };
        }

        /// <summary>
        /// Calls AnalizeCleanSize synchronously, which also rewrites the Size labels on the tree.
        /// The size then chooses the text and the suggested action.
        /// </summary>
        public DiagnoseItem getStatus()
        {
            DiagnoseItem statInfo = new DiagnoseItem();
            statInfo.Name = "Limpeza do Sistema";
            statInfo.Origin = EDiagOrigin.Clean;
            long freeSize = AnalizeCleanSize();
            if (freeSize == 0)
            {
                statInfo.Details = "Não há memória a ser liberada";
                statInfo.Action = "Nenhuma";
                return statInfo;
            }
            else
            {
                statInfo.Details = "Disponível ";
                // For example, 512 gives "512 B" with "Verificar", 5000 gives "4 KB", and
                // 3,145,728 gives "3 MB" with "Verificar / Limpar". Exactly 1024 gives "1 KB"
                // here, while formatSize shows "1024 B".
                if (freeSize < 1 * 1024)
                {
                    statInfo.Details += freeSize.ToString() + " B ";
                    statInfo.Action = "Verificar";
                }
                else if (freeSize < 1 * 1024 * 1024)
                {
                    statInfo.Details += (freeSize / 1024).ToString() + " KB ";
                    statInfo.Action = "Verificar";
                }
                else
                {
                    statInfo.Details += (freeSize / (1 * 1024 * 1024)).ToString() + " MB ";
                    statInfo.Action = "Verificar / Limpar";
                }
                statInfo.Details += "a serem liberados.";
            }
            return statInfo;
        }

        //Habilita o botao se algo estiver cehcado...
        public bool StartCleanButtonEnabled { get; set; }

        private void propChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            // The root's IsChecked is null when only some options are checked, so the button is
            // enabled whenever at least one leaf is checked.
            if (e.PropertyName == "IsChecked" && CleanProps.Count > 0)
            {
                StartCleanButtonEnabled = (CleanProps[0].IsChecked == true || CleanProps[0].IsChecked == null);
                // StartCleanButtonEnabled is an auto-property, so its change has to be announced
                // by hand here.
                OnPropertyChanged("StartCleanButtonEnabled");

                CheckSizeDefaultMessage(CleanProps[0]);
            }
        }

        /// <summary>
        /// Walks the whole subtree. A checked or partly checked node still showing "-" gets the
        /// prompt to run the analysis. An unchecked node whose text is longer than 20 characters,
        /// which is the prompt, goes back to "-". Short measured sizes such as "120 MB" stay after
        /// unchecking.
        /// </summary>
        private void CheckSizeDefaultMessage(CleanPropViewModel Prop)
        {
            if ((Prop.IsChecked == true || Prop.IsChecked == null) && Prop.Size == "-")
            {
                Prop.Size = "Pressionar \"Analisar Limpeza\" para verificar o espaço a ser liberado";
            }
            if (Prop.IsChecked == false && Prop.Size.Length > 20)
            {
                Prop.Size = "-";
            }

            foreach (var item in Prop.Children)
            {
                CheckSizeDefaultMessage(item);
            }
        }

        //----------------------------------------------------------
        //--- Comando Botao Inicio e

        private ICommand _RunCleanCommand;
        public ICommand RunCleanCommand
        {
            get
            {
                if (_RunCleanCommand == null)
                {
                    // Created on the first read and then reused. The command parameter is ignored.
                    _RunCleanCommand = new RelayCommand(o => this.RunClean());
                }
                return _RunCleanCommand;
            }
        }

        private ICommand _RunCleanSizeCommand;
        public ICommand RunCleanSizeCommand
        {
            get
            {
                if (_RunCleanSizeCommand == null)
                {
                    // Created on the first read and reused; the command parameter is ignored here
                    // as well.
                    _RunCleanSizeCommand = new RelayCommand(o => callAnalizeCleanSize());
                }
                return _RunCleanSizeCommand;
            }
        }

        //----------------------------------------------------------
        //--- Barra de Progresso

        public ProgressBarViewModel ProgBarVM;

        /// <summary>
        /// Sets the progress properties before starting, so the bar shows the title in
        /// indeterminate mode while the work handler runs.
        /// </summary>
        public void RunClean()
        {
            //Mostrar Caixa de Iniciando...
            PBIndeterminate = true;
            PBTitle = "Executando Limpeza...";
            ProgressBarShow = true;

            // CleanCheckSelectionRun runs as the work, and progBar_CleanComplete hides the bar and
            // shows the result.
            ProgBarVM.RunProgressBar(progBar_DoCleanWork, progBar_CleanComplete);
        }

        public void callAnalizeCleanSize()
        {
            //Mostrar Caixa de Iniciando...
            PBIndeterminate = true;
            PBTitle = "Avaliando Tamanho da Limpeza...";
            ProgressBarShow = true;

            ProgBarVM.RunProgressBar(progBar_DoAnalizeCleanWork, progBar_AnalizeCleanComplete);
        }

        /// <summary>
        /// These properties pass through to ProgBarVM but raise the change notice on this view
        /// model, so views bound here see the changes.
        /// </summary>
        public bool ProgressBarShow
        {
            get
            {
                return ProgBarVM.ProgressBarShow;
            }
            set
            {
                ProgBarVM.ProgressBarShow = value;
                OnPropertyChanged("ProgressBarShow");
            }
        }

        public bool PBIndeterminate
        {
            get
            {
                return ProgBarVM.PBIndeterminate;
            }
            set
            {
                ProgBarVM.PBIndeterminate = value;
                OnPropertyChanged("PBIndeterminate");
            }
        }

        public string PBTitle
        {
            get
            {
                return ProgBarVM.PBTitle;
            }
            set
            {
                ProgBarVM.PBTitle = value;
                OnPropertyChanged("PBTitle");
            }
        }

        private void progBar_DoCleanWork(object sender, DoWorkEventArgs e)
        {
            CleanCheckSelectionRun();
        }

        private void progBar_CleanComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            // The bar is hidden before the result box is shown.
            ProgressBarShow = false;
            PBIndeterminate = false;

            // A cleaner or kill that threw ends the worker early; that run is reported as failed.
            string strResult = e.Error == null ? "Limpeza finalizada!" : "Falha na limpeza: " + e.Error.Message;
            MessageBox_Show(null, strResult, "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, MessageBoxOptions.None);
        }

        private void progBar_DoAnalizeCleanWork(object sender, DoWorkEventArgs e)
        {
            AnalizeCleanSize();
        }

        /// <summary>
        /// Only the bar needs hiding here, because AnalizeCleanSize already wrote the sizes onto
        /// the nodes during the work.
        /// </summary>
        private void progBar_AnalizeCleanComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            ProgressBarShow = false;
            PBIndeterminate = false;
        }

        //----------------------------------------------------------
        //--- Rotinas de Limpeza

        private void CleanCheckSelectionRun()
        {
            // Only the node named "Limpar Tudo" is processed. The browser category is always
            // passed down, and the per-browser checks happen inside checkCleanBrowser. System
            // files are cleaned only when that node is fully checked.
            foreach (var cleanProp in CleanProps)
            {
                if (cleanProp.Name == "Limpar Tudo")
                {
                    var categories = cleanProp.Children;

                    foreach (var cat in categories)
                    {
                        if (cat.Name == "Excluir Dados de Navegadores")
                        {
                            checkCleanBrowser(cat.Children);
                        }
                        if (cat.Name == "Limpar Arquivos do Sistema" && cat.IsChecked != null && (bool)cat.IsChecked)
                        {
                            Clean.Cleaner.clearSystemFiles(false);
                        }
                    }
                }
                // Setting false on the root spreads down to every descendant through SetIsChecked,
                // which unchecks the whole tree.
                cleanProp.IsChecked = false;  //limpar os check box no final
            }

            // Measures again so that the size labels show what is left after cleaning.
            AnalizeCleanSize();     //reanalisar o espacos a serem limpados...
        }

        private void checkCleanBrowser(List<CleanPropViewModel> browserCleanList)
        {
            foreach (var browserSec in browserCleanList)
            {
                if (browserSec.Name == "Internet Explorer")
                {
                    CloseBrowser(browserSec.Name, "iexplore");       //fechar o navegadoror...

                    var subCategories = browserSec.Children;
                    foreach (var subCat in subCategories)
                    {
                        if (subCat.IsChecked != null && (bool)subCat.IsChecked)
                        {
                            Clean.Cleaner.clearIE(subCat.Name);
                        }
                    }

                }

                if (browserSec.Name == "Google Chrome")
                {
                    // True when the browser node is fully or partly checked, that is, when at
                    // least one of its leaves is checked. Only leaves that are exactly true are
                    // cleaned.
                    if (browserSec.IsChecked == null || (browserSec.IsChecked != null && (bool)browserSec.IsChecked))
                    {
                        CloseBrowser(browserSec.Name, "chrome");       //fechar o navegadoror...

                        var subCategories = browserSec.Children;
                        foreach (var subCat in subCategories)
                        {
                            if (subCat.IsChecked != null && (bool)subCat.IsChecked)
                            {
                                Clean.Cleaner.clearChrome(subCat.Name, false);
                            }
                        }
                    }
                }

                if (browserSec.Name == "Firefox")
                {
                    // Same rule as the Chrome branch: the browser is closed and its checked leaves
                    // are cleaned only if some leaf is checked.
                    if (browserSec.IsChecked == null || (browserSec.IsChecked != null && (bool)browserSec.IsChecked))
                    {
                        CloseBrowser(browserSec.Name, "firefox");       //fechar o navegadoror...

                        var subCategories = browserSec.Children;
                        foreach (var subCat in subCategories)
                        {
                            if (subCat.IsChecked != null && (bool)subCat.IsChecked)
                            {
                                Clean.Cleaner.clearFirefox(subCat.Name, false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks up processes by executable name without the extension. When none are running, it
        /// returns at once without asking.
        /// </summary>
        private void CloseBrowser(string BrowserName, string BrowserExecName)
        {
            Process[] procs = Process.GetProcessesByName(BrowserExecName);
            //caso esteja rodando o navegador..
            if (procs.Length > 0)
            {
                string strAviso = "Para realizar a limpeza é necessário fechar o Navegador "+BrowserName+". Deseja finalizar a aplicação?";

                // Answering No releases the process handles and returns without killing anything.
                // The caller goes on to the cleaner calls either way.
                if (System.Windows.MessageBox.Show(strAviso, "Atenção", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == MessageBoxResult.No)
                {
                    foreach (Process p in procs)
                    {
                        p.Dispose();
                    }
                    return;
                }
                foreach (Process p in procs)
                {
                    p.Kill();
                    p.Dispose();
                }
                // Gives the killed processes one second to exit before the caller starts cleaning
                // their files.
                Thread.Sleep(1000);     //aguardar 1 segundo		
            }
        }

        /// <summary>
        /// Sums the browser and system-file estimates under the root and writes a formatted size on
        /// each category and on the root. It returns the total in bytes, which getStatus compares
        /// with its thresholds.
        /// </summary>
        private long AnalizeCleanSize()
        {
            long totalSize = 0;

            foreach (var cleanProp in CleanProps)
            {
                if (cleanProp.Name == "Limpar Tudo")
                {
                    var categories = cleanProp.Children;

                    foreach (var cat in categories)
                    {
                        if (cat.Name == "Excluir Dados de Navegadores")
                        {
                            long catSize = getBrowserSizeEstimate(cat.Children);
                            cat.Size = formatSize(catSize);
                            totalSize += catSize;
                        }
                        if (cat.Name == "Limpar Arquivos do Sistema")
                        {
                            // Called with true, this returns the size used for the category
                            // instead of cleaning; the cleaning walk calls it with false.
                            long catSize = Clean.Cleaner.clearSystemFiles(true);
                            cat.Size = formatSize(catSize);
                            totalSize += catSize;
                        }
                    }

                    cleanProp.Size = formatSize(totalSize);
                }
            }

            return totalSize;
        }

        private long getBrowserSizeEstimate(List<CleanPropViewModel> browserList)
        {
            // catTotalSize is set back to zero after each browser branch, so each browser node
            // shows only its own leaves while totalSize keeps the sum.
            long catTotalSize = 0;
            long totalSize = 0;
            foreach (var browserSec in browserList)
            {
                if (browserSec.Name == "Internet Explorer")
                {
                    var subCategories = browserSec.Children;
                    foreach (var subCat in subCategories)
                    {
                        // Internet Explorer sizes come from GetExplorerSize. Chrome and Firefox
                        // use their clear methods called with true.
                        long size = Clean.Cleaner.GetExplorerSize(subCat.Name);
                        subCat.Size = formatSize(size);
                        catTotalSize += size;
                    }
                    browserSec.Size = formatSize(catTotalSize);
                    totalSize += catTotalSize;
                }
                catTotalSize = 0;

                if (browserSec.Name == "Google Chrome")
                {
                    var subCategories = browserSec.Children;
                    foreach (var subCat in subCategories)
                    {
                        long size = Clean.Cleaner.clearChrome(subCat.Name, true);
                        subCat.Size = formatSize(size);
                        catTotalSize += size;
                    }
                    browserSec.Size = formatSize(catTotalSize);
                    totalSize += catTotalSize;
                }
                catTotalSize = 0;

                if (browserSec.Name == "Firefox")
                {
                    var subCategories = browserSec.Children;
                    foreach (var subCat in subCategories)
                    {
                        long size = Clean.Cleaner.clearFirefox(subCat.Name, true);
                        subCat.Size = formatSize(size);
                        catTotalSize += size;
                    }
                    browserSec.Size = formatSize(catTotalSize);
                    totalSize += catTotalSize;
                }
            }
            return totalSize;
        }

        /// <summary>
        /// Integer division truncates, so 1,572,864 shows "1 MB" and 2048 shows "2 KB". The
        /// comparisons are strict, so exactly 1024 shows "1024 B" and exactly 1,048,576 shows "1024
        /// KB".
        /// </summary>
        private string formatSize(long size)
        {
            if (size > 1024 * 1024)
            {
                long Mb = size / (1024 * 1024);
                return Mb.ToString() + " MB";
            }
            else if (size > 1024)
            {
                return (size / 1024).ToString() + " KB";
            }
            else
            {
                return size.ToString() + " B";
            }
        }

    }

    /// <summary>
    /// Tree node with a tri-state check. Null means the children disagree. Setting a value pushes
    /// it down to the children and recalculates the parents.
    /// </summary>
    public class CleanPropViewModel : ViewModelBase
    {
        CleanPropViewModel _parent;
        public CleanPropViewModel(string name, string size = "-")
        {
            this.Name = name;
            this.Size = size;
            this.Children = new List<CleanPropViewModel>();
        }

        /// <summary>
        /// Recursive. It sets each child's parent link and attaches the handler to nodes that have
        /// children. A leaf's change reaches the handler through its parent's IsChecked when that
        /// value changes.
        /// </summary>
        public void Initialize(PropertyChangedEventHandler propChangeEventHandler)
        {
            foreach (CleanPropViewModel child in this.Children)
            {
                this.PropertyChanged += propChangeEventHandler;
                child._parent = this;
                child.Initialize(propChangeEventHandler);
            }
        }

        public List<CleanPropViewModel> Children { get; private set; }

        public bool IsInitiallySelected { get; set; }

        public string Name { get; private set; }

        private string _Size;

        public string Size
        {
            get
            {
                return _Size;
            }

            set
            {
                _Size = value;
                OnPropertyChanged("Size");
            }
        }


        /// <summary>
        /// Every node starts unchecked, and CheckSizeDefaultMessage relies on that.
        /// </summary>
        private bool? _isChecked = false;

        public bool? IsChecked
        {
            get { return _isChecked; }
            set { SetIsChecked(value, true, true); }
        }

        void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
        {
            // Returning when the value is the same stops the down-and-up updates from echoing
            // forever.
            if (value == _isChecked) return;

            _isChecked = value;

            // Only a definite value is pushed down. Null comes from the children themselves and
            // must not overwrite them. Children are told not to update the parent, so the parent
            // is checked once below instead of once for each child.
            if (updateChildren && _isChecked.HasValue)
                this.Children.ForEach(c => c.SetIsChecked(_isChecked, true, false));

            // Runs after the children change, so the parent sees their new values when it
            // recalculates.
            if (updateParent && _parent != null)
                _parent.VerifyCheckState();

            this.OnPropertyChanged("IsChecked");

        }

        /// <summary>
        /// Takes the first child's value and becomes null at the first child that differs. For
        /// example, [true, true] gives true and [true, false, true] gives null. The result is then
        /// pushed up without touching the children.
        /// </summary>
        void VerifyCheckState()
        {
            bool? state = null;
            for (int i = 0; i < this.Children.Count; ++i)
            {
                bool? current = this.Children[i].IsChecked;
                if (i == 0)
                    state = current;
                else if (state != current)
                {
                    state = null;
                    break;
                }
            }
            this.SetIsChecked(state, false, true);
        }

    }

}
