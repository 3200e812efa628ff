/*
 * Base view model for a store node in the tree. It holds observable display state (description,
 * processing title, image, enablement), purchase details, and a show/hide toggle that carries down
 * to direct children. Every change to IsProcessing is copied into MainWindowViewModel's global
 * flag. PutIntoSearchBlock adds the node as a CloudPack search filter.
 */
using FluentAvalonia.UI.Controls;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.ViewModels;
using elvezo.ViewModels.NodeTree;
using elvezo.ViewModels.Tools;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Reactive.Linq;
using ReactiveUI;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using elvezo.Views;
using elvezo.Model.Interface;

namespace elvezo.Models.NodeTree
{
    public class StoreItem : ChildItemBase, IChildItemBase
    {
        private bool _IsCPSearchable = true;
        /// <summary>
        /// The constructor binds this to OnEnableDisableSearch; SESItem replaces it with its own
        /// handler.
        /// </summary>
        public ICommand EnableDisableCommand { get; set; }
        public ICommand LocalizeCommand { get; set; }
        public ICommand RemoveCommand { get; set; }
        public ICommand UpdateDBCommand { get; set; }
        public CloudPack Model
        {
            get;
            set;
        }

        public bool IsCPSearchable
        {
            get => _IsCPSearchable;
            set => this.RaiseAndSetIfChanged(ref _IsCPSearchable, value);
        }

        public string SKU { get; set; }

        public string SourceName { get; set; }

        private string _Description = "";
        public string Description
        {
            get => _Description;

            set => this.RaiseAndSetIfChanged(ref _Description, value);
        }

        private double _DescFontSize = 10;
        public double DescFontSize
        {
            get => _DescFontSize;
            set => this.RaiseAndSetIfChanged(ref _DescFontSize, value);
        }

        private string _ProcessingTitle = "";
        public string ProcessingTitle
        {
            get => _ProcessingTitle;
            set => this.RaiseAndSetIfChanged(ref _ProcessingTitle, value);
        }

        private bool _IsOlder = false;
        public bool IsOlder
        {
            get => _IsOlder;
            set => this.RaiseAndSetIfChanged(ref _IsOlder, value);
        }

        public string Price { get; set; }

        public string Tag { get; set; }

        public string Company { get; set; }

        public string LibraryTitle { get; set; }

        public string LibraryName { get; set; }

        public string DownloadPath { get; set; }

        public string PurchasedDate { get; set; }

        public string VendorEmail { get; set; }

        private string _ImgUrl = "";
        public string ImgUrl
        {
            get => _ImgUrl;

            set => this.RaiseAndSetIfChanged(ref _ImgUrl, value);
        }

        /// <summary>
        /// The pack is free when no price is set, or the price is exactly "0", and no CloudPack
        /// model is attached. For example, Price "0" with Model null is free, while Price "0.00",
        /// or any attached Model, is not.
        /// </summary>
        public bool IsFreePack => ((Price == null || Price.Length == 0 || Price == "0") && Model == null);
        /// <summary>
        /// Makes the node searchable and adds one CloudPack search block for it. An existing block
        /// with the same Title and type prevents a duplicate; the match is on Title, not Id.
        /// </summary>
        public override void PutIntoSearchBlock()
        {
            if (!IsShowHide)
            {
                IsShowHide = true;
            }
            var searchFilter = SearchBarViewModel.Instance.SearchBlocks.Where<SearchBlockViewModel>(x=>x.Field == Title&&x.Type== PeekItemType.CloudPack).FirstOrDefault();
            if (searchFilter != null)
                return;
            SearchBarViewModel.Instance.SearchBlocks.Add(new SearchBlockViewModel(Id, Title, "", "", PeekItemType.CloudPack));
        }

        private bool _IsProcessing = false;
        public bool IsProcessing
        {
            get => _IsProcessing;
            // Every set also writes the global MainWindowViewModel flag, so with several store
            // items the last one to change decides its value.
            set { this.RaiseAndSetIfChanged(ref _IsProcessing, value);
                MainWindowViewModel.Instance.IsCloudPackProcessing = value;
            }
        }

        private bool _IsEnabled = true;
        public bool IsEnabled
        {
            get => _IsEnabled;
            set => this.RaiseAndSetIfChanged(ref _IsEnabled, value);
        }

        private bool _IsVisibleRemove = false;
        public bool IsVisibleRemove
        {
            get => _IsVisibleRemove;
            set => this.RaiseAndSetIfChanged(ref _IsVisibleRemove, value);
        }

        public StoreItem()
        {
            // Whenever IsShowHide changes, ProcessingTitle is reset to the current Description.
            this.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(this.IsShowHide))
                {
                    ProcessingTitle = IsShowHide ? Description : Description;
                }
            };
            EnableDisableCommand = ReactiveCommand.Create(OnEnableDisableSearch);
        }

        /// <summary>
        /// Flips this node's IsShowHide and copies the new value to each direct child, so children
        /// follow the parent even if they were toggled on their own before.
        /// </summary>
        private void OnEnableDisableSearch()
        {
            IsShowHide = !IsShowHide;
            if(Children.Count > 0)
            {
                foreach (var childItem in Children)
                {
                    childItem.IsShowHide = IsShowHide;
                }
            }
        }
        
        /// <summary>
        /// Builds the tooltip from Company alone, replacing any multi-line tooltip set earlier.
        /// </summary>
        public void RefreshToolTip()
        {
            ToolTip = string.Format("Vendor: {0}", Company);
        }
    }
}
