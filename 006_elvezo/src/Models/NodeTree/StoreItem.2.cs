/*
 * Base class for store nodes in the tree. It holds the display and pricing fields bound by the
 * views, and the commands those views call. Its default command toggles IsShowHide on the node and
 * passes the new value to its direct children. PutIntoSearchBlock adds the node to the shared
 * search bar at most once per title. IsProcessing also writes to a single flag on the main window,
 * which is shared by every store item.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using elvezo.Database.Domain.Entities;
using elvezo.Model;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using ReactiveUI;

namespace elvezo.Models.NodeTree
{
    public class StoreItem : ChildItemBase
    {
        
        #region ICommands

        /// <summary>
        /// Duplicates are detected by Title and the Store type, not by Id. A second item with the
        /// same title adds no block.
        /// </summary>
        public override void PutIntoSearchBlock()
        {
            if (!IsShowHide)
            {
                IsShowHide = true;
            }

            SearchBlockViewModel? findBlock = SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Field == Title && x.Type == elvezo.Model.Enum.PeekItemType.Store).FirstOrDefault();
            if(findBlock != null)
                return;
            SearchBarViewModel.Instance.SearchBlocks.Add(new SearchBlockViewModel(Id, Title, "", "", elvezo.Model.Enum.PeekItemType.Store));

        }
        public ICommand EnableDisableCommand { get; set; }
        public ICommand LocalizeCommand { get; set; }
        
        public ICommand RemoveCommand { get; set; }
        public ICommand UpdateDBCommand { get; set; }
        #endregion

        public CloudPack? Model { get; set; }

        private bool _IsCPSearchable = true;
        public bool IsCPSearchable { get => _IsCPSearchable; set => this.RaiseAndSetIfChanged(ref _IsCPSearchable,  value); }

        public string? SKU { get; set; } = "";
        public string? SourceName { get; set; } = "";
        

        private string _Description = "";
        public string Description { get => _Description; set => this.RaiseAndSetIfChanged(ref _Description, value); }
        private double _DescFontSize = 10;
        public double DescFontSize { get => _DescFontSize; set => this.RaiseAndSetIfChanged(ref _DescFontSize, value); }
        private string _ProcessingTitle = "";
        public string ProcessingTitle { get => _ProcessingTitle; set => this.RaiseAndSetIfChanged(ref _ProcessingTitle, value); }
        private bool _IsOlder;
        public bool IsOlder { get => _IsOlder; set => this.RaiseAndSetIfChanged(ref _IsOlder, value); }
        public string? Price { get; set; } = "";
        public string? Tag { get; set; } = "";
        public string? Company { get; set; } = "";
        public string? LibraryTitle { get; set; } = "";

        public string? LibraryName { get; set; } = "";
        public string? DownloadPath { get; set; } = "";
        public string? PurchasedDate { get; set; } = "";
        public string? VendorEmail { get; set; } ="";
        
        private string _ImgUrl = "";
        public string ImgUrl { get => _ImgUrl; set => this.RaiseAndSetIfChanged(ref _ImgUrl, value); }
        
        /// <summary>
        /// Free means no price, or a price of "0", and no CloudPack model attached.
        /// </summary>
        public bool IsFreePack => (this.Price == null || this.Price.Length == 0 || this.Price == "0") && Model == null ;
        private bool _IsProcessing = false;
        /// <summary>
        /// Each set also overwrites the main window's single IsCloudPackProcessing flag. With
        /// several items, the last item to set it decides what the window shows.
        /// </summary>
        public bool IsProcessing { get => _IsProcessing;set
            {
                this.RaiseAndSetIfChanged(ref _IsProcessing,  value);
                MainWindowViewModel.Instance.IsCloudPackProcessing = value;
            } }

        private bool _IsEnabled = true;
        public bool IsEnabled
        {
            get => _IsEnabled;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsEnabled, value);
             }
        }

        private bool _IsVisibleRemove = false;
        public bool IsVisibleRemove { get => _IsVisibleRemove; set => this.RaiseAndSetIfChanged(ref _IsVisibleRemove, value); }
        #region Constructor
        public StoreItem()
        {
            // Whenever IsShowHide changes, ProcessingTitle is reset to Description.
            PropertyChanged += (s, e) =>
            {
                if(e.PropertyName == "IsShowHide")
                { 
                    ProcessingTitle = IsShowHide ? Description: Description;
                }
            };
            // Subclasses such as SESItem may replace this command after this constructor has run.
            EnableDisableCommand = ReactiveCommand.Create(OnEnableDisableSearch);
            
        }
        
        #endregion
        
        /// <summary>
        /// Flips the node and copies the new value to its direct children only. Grandchildren keep
        /// their own setting.
        /// </summary>
        private void OnEnableDisableSearch()
        {
            this.IsShowHide = !this.IsShowHide;
            if (this.Children.Count > 0)
            {
                foreach (var child in this.Children)
                {
                    child.IsShowHide = this.IsShowHide;
                }
            }
        }
        public void RefreshToolTip()
        {
            ToolTip = $"Vendor: {Company}";
        }
    }

}
