/*
 * Base view model for tree items. Each setter goes through ReactiveUI's RaiseAndSetIfChanged, so
 * change notifications fire only when a value actually differs. Under DataContract rules, only
 * members marked DataMember are serialized, so visual state such as IsSelected, IsMouseOver and
 * BallOpacity is not saved. Children, HasChildren and BallOpacity are linked: assigning Children
 * sets both flags, and later edits to that collection update the opacity.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Windows.Input;
using Avalonia.Metadata;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using ReactiveUI;

namespace elvezo.Model
{
    /// <summary>
    /// IsReference = true keeps shared references and parent/child cycles as references rather than
    /// duplicating them.
    /// </summary>
    [Serializable]
    [DataContract(IsReference = true)]
    public abstract class ChildItemBase:ReactiveObject, IChildItemBase
    {
        private string _Id = string.Empty;
        private string _Title = string.Empty;
        private string _ToolTip;
        /// <summary>
        /// Default text color packed as an ARGB uint: alpha 255, red 165, green 171, blue 190.
        /// </summary>
        private uint _ForgroundColor = Avalonia.Media.Color.FromArgb(255, 165, 171, 190).ToUInt32();
        
        private bool _IsVisible = true;
        private bool _IsExpanded = true;
        private bool _IsSelected = false;
        private bool _IsHighlighted = false;
        private bool _IsMouseOver = false;
        private bool _IsEnabledText = true;
        private bool _IsVisibleMoreOption = false;
        private bool _IsShowHide = true;
        private bool _IsPinned = false;
        private bool _HasChildren = false;
        private bool _IsShowExpander = false;
        private bool _IsStayingOnSelect = true;
        private bool _IsCollapseWhenClick = true;
        /// <summary>
        /// 1 when there are children, 0.5 when there are none, as set in the Children setter.
        /// </summary>
        private double _BallOpacity=1;
        private VersionControl _Version = VersionControl.Lite;
        /// <summary>
        /// This initial collection does not pass through the Children setter, so no
        /// CollectionChanged handler is attached to it, HasChildren stays false and BallOpacity
        /// stays 1 until Children is assigned.
        /// </summary>
        private ObservableCollection<IChildItemBase> _Children = new ObservableCollection<IChildItemBase>();
        private IChildItemBase _Owner = default;
        private ICommand _ClickCommand;
        private double _FontSize = 14;

        [DataMember(IsRequired = false, EmitDefaultValue = true)]
        public string Id
        {
            get => _Id;
            set => this.RaiseAndSetIfChanged(ref _Id, value);
        }

        [DataMember(IsRequired = false, EmitDefaultValue = true)]
        public string Title
        {
            get => _Title;
            set => this.RaiseAndSetIfChanged(ref _Title, value);
        }

        [DataMember(IsRequired = false, EmitDefaultValue = true)]
        public string ToolTip
        {
            get => _ToolTip;
            set => this.RaiseAndSetIfChanged(ref _ToolTip, value);
        }

        [DataMember(IsRequired = false, EmitDefaultValue = true)]
        public uint ForgroundColor
        {
            get => _ForgroundColor;
            set => this.RaiseAndSetIfChanged(ref _ForgroundColor, value);
        }


        public bool IsVisible
        {
            get => _IsVisible;
            set => this.RaiseAndSetIfChanged(ref _IsVisible, value);
        }

        public bool IsExpanded
        {
            get => _IsExpanded;
            set => this.RaiseAndSetIfChanged(ref _IsExpanded, value);
        }

        public bool IsSelected
        {
            get => _IsSelected;
            set => this.RaiseAndSetIfChanged(ref _IsSelected, value);
        }

        public bool IsHighlighted
        {
            get => _IsHighlighted;
            set => this.RaiseAndSetIfChanged(ref _IsHighlighted, value);
        }

        public bool IsMouseOver
        {
            get => _IsMouseOver;
            set => this.RaiseAndSetIfChanged(ref _IsMouseOver, value);
        }

        public bool IsEnabledText
        {
            get => _IsEnabledText;
            set => this.RaiseAndSetIfChanged(ref _IsEnabledText, value);
        }

        public bool IsShowHide
        {
            get => _IsShowHide;
            set => this.RaiseAndSetIfChanged(ref _IsShowHide, value);
        }

        public bool IsVisibleMoreOption
        {
            get => _IsVisibleMoreOption;
            set => this.RaiseAndSetIfChanged(ref _IsVisibleMoreOption, value);
        }

        [ContentAttribute]
        [DataMember(IsRequired = false, EmitDefaultValue = true)]
        public bool IsPinned
        {
            get => _IsPinned;
            set => this.RaiseAndSetIfChanged(ref _IsPinned, value);
        }

        [ContentAttribute]
        [DataMember(IsRequired = false, EmitDefaultValue = true)]
        public bool HasChildren
        {
            get => _HasChildren;
            set => this.RaiseAndSetIfChanged(ref _HasChildren, value);
        }
        
        [ContentAttribute]
        [DataMember(IsRequired = false, EmitDefaultValue = true)]
        public bool IsShowExpander
        {
            get => _IsShowExpander;
            set => this.RaiseAndSetIfChanged(ref _IsShowExpander, value);
        }
        
        [ContentAttribute]
        [DataMember(IsRequired = false, EmitDefaultValue = true)]
        public bool IsStayingOnSelect
        {
            get => _IsStayingOnSelect;
            set => this.RaiseAndSetIfChanged(ref _IsStayingOnSelect, value);
        }

        [ContentAttribute]
        [DataMember(IsRequired = false, EmitDefaultValue = true)]
        public bool IsCollapseWhenClick
        {
            get => _IsCollapseWhenClick;
            set => this.RaiseAndSetIfChanged(ref _IsCollapseWhenClick, value);
        }

        public double BallOpacity
        {
            get => _BallOpacity;
            set => this.RaiseAndSetIfChanged(ref _BallOpacity, value);
        }

        public VersionControl Version
        {
            get => _Version;
            set => this.RaiseAndSetIfChanged(ref _Version, value);
        }

        /// <summary>
        /// Excluded from serialization, so the parent link is not written out.
        /// </summary>
        [IgnoreDataMember]
        public IChildItemBase Owner
        {
            get => _Owner;
            set => this.RaiseAndSetIfChanged(ref _Owner, value);
        }

        public double FontSize
        {
            get => _FontSize;
            set => this.RaiseAndSetIfChanged(ref _FontSize, value);
        }
        
        [ContentAttribute]
        [DataMember(IsRequired = false, EmitDefaultValue = true)]
        public ObservableCollection<IChildItemBase> Children
        {
            get => _Children; 
            set
            {
                // Notifies first, then updates HasChildren and BallOpacity, which raise their own
                // notifications.
                this.RaiseAndSetIfChanged(ref _Children, value);
                // Null and an empty collection are treated the same: HasChildren false, opacity
                // 0.5.
                if (value!=null && value.Count > 0)
                {
                    HasChildren = true;
                    BallOpacity = 1;
                }
                else
                {
                    HasChildren = false;
                    BallOpacity = .5;
                }
                
                if (value!=null)
                {
                    // The handler updates BallOpacity only; HasChildren keeps the value computed
                    // at assignment. For example, emptying a three-item collection drops the
                    // opacity to 0.5 while HasChildren stays true.
                    value.CollectionChanged += (s, e) =>
                    {
                        // Ignores senders that are not this collection type.
                        if (s is not ObservableCollection<IChildItemBase> collection)
                            return;
                        
                        if (collection.Count == 0)
                        {
                            BallOpacity = .5;
                        }
                        else
                        {
                            BallOpacity = 1;
                        }
                    };
                }
            }
        }

        [ContentAttribute]
        [DataMember(IsRequired = false, EmitDefaultValue = true)]
        public ICommand ClickCommand
        {
            get => _ClickCommand;
            set => this.RaiseAndSetIfChanged(ref _ClickCommand, value);
        }

        public ChildItemBase()
        {

        }

        /// <summary>
        /// Does nothing in the base class; subclasses can override it.
        /// </summary>
        public virtual void PutIntoSearchBlock()
        {
            
        }
        public virtual void PinUnpinNode()
        {
            // Toggles the flag through the property setter, so a change notification is raised
            // each time.
            IsPinned = !IsPinned;
        }
    }
}
