/*
 * Represents one transferred file in the Xfers node list, built from a TagModel. Assigning
 * tagModel derives the SoundViewModel that the play commands and OpenFolder work from. Each play
 * command first makes this item the selected row of the shared grid, then hands off to the Xfers
 * root for playback setup. OpenFolder pauses playback and opens the sound's folder through
 * Utils.OpenFolder.
 */
using System;
using System.Windows.Input;
using ReactiveUI;
using elvezo.ViewModels.Tools;
using elvezo.Model.Constant;
using elvezo.ViewModels.NodeTree;
using elvezo.Services;
using elvezo.Model;
using Avalonia.Controls;
using elvezo.ViewModels.Menus;
using elvezo.ViewModels.Options;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using elvezo.ViewModels;
using elvezo.Model.Options;
using elvezo.Tcp.Rx.Commands.Wwise;
using static elvezo.Tcp.Rx.Commands.Action.CommandRxWwisePost;
using static elvezo.Model.Constant.Constants;
using elvezo.Model.Interface;
using Avalonia.Threading;
using elvezo.Helper;
using Avalonia.Media;
using Avalonia.Controls.Utils;
using elvezo.Model.Enum;
using System.IO;

namespace elvezo.Models.NodeTree
{
    public class XferItem : ChildItemBase, IChildItemBase
    {
        public XferItem()
        {
            PlayTargetFileCommand = ReactiveCommand.Create(OnPlayTargetFile);
            PlaySourceFileCommand = ReactiveCommand.Create(OnPlaySourceFile);
            IsStayingOnSelect = false;
        }

        private void OnPlayTargetFile()
        {
            // The root's play methods read this item's Sound and tagModel, so tagModel must have
            // been set before either command runs.
            CommonTreeDataGridViewModel.Instance.SelectedItem = this;
            NodeTreeViewModel.Instance.Xfers.PlayTargetFile(this);
        }

        private void OnPlaySourceFile()
        {
            CommonTreeDataGridViewModel.Instance.SelectedItem = this;
            NodeTreeViewModel.Instance.Xfers.PlaySourceFile(this);
        }

        TagModel _tagModel;
        /// <summary>
        /// Each assignment builds a fresh SoundViewModel from the tag, taking filename from the
        /// last segment of sFullPath. Assigning null throws once the tag fields are read.
        /// </summary>
        public TagModel tagModel
        {
            get { return _tagModel; }
            set
            {
                _tagModel = value;
                this.Sound = new SoundViewModel()
                             {
                                 id = _tagModel.id,
                                 path = _tagModel.sFullPath,
                                 filename = Path.GetFileName(_tagModel.sFullPath), 
                                 folder = _tagModel.folder,
                                 length = _tagModel.length,
                                 channels = _tagModel.channels, 
                                 description = _tagModel.description,
                                 category = _tagModel.category, 
                                 subcategory = _tagModel.subcategory, 
                                 sample_rate = _tagModel.sample_rate, 
                                 bit_depth = _tagModel.bit_depth,
                                 comments = _tagModel.comments,
                                 sync_point = _tagModel.sync_point,
                             };
            }
        }

        public SoundViewModel Sound;

        private bool showPlayTargetButton = true;
        /// <summary>
        /// Raises no change notification. XferRoot.Add sets it at creation, to true only when the
        /// tag has an output filename.
        /// </summary>
        public bool ShowPlayTargetButton
        {
            set
            {
                showPlayTargetButton = value;
            }
            get
            {
                return showPlayTargetButton;
            }
        }

        public ICommand PlayTargetFileCommand { get; }
        public ICommand PlaySourceFileCommand { get; }

        // Open Explorer Folder and Select Item
        public void OpenFolder()
        {
            string filePath = "";

            // With no Sound, nothing happens. Playback is paused before the path checks, so even
            // an encrypted or http path stops the player.
            if (Sound != null)
            {
                filePath = Sound.GetFullPath();

                // stop any playback
                MainWindowViewModel.Instance.soundPlayer.Pause();

                // doesn't work with encrypt or url
                if (Encryption.IsEncrypt(filePath) ||
                    filePath.StartsWith("http"))
                {
                    return;
                }

                string folderPath = Path.GetDirectoryName(filePath);

                // The folder is opened on the ReactiveUI task pool scheduler. A missing folder
                // instead shows an error that names it.
                if (Directory.Exists(folderPath))
                {
                    RxApp.TaskpoolScheduler.Schedule(() => Helper.Utils.OpenFolder(filePath));
                    return;
                }

                Utils.ShowInfoMessage(LogEventType.Error, "Can't find \"" + folderPath + "\" folder");
            }
        }
    }
}
