/*
 * Supplies the transfer settings page with selectable lists and index properties that read and
 * write the shared transfer options object directly. SampleRateViewModel and BitDepthViewModel are
 * list entries whose IsEnabled flag comes from the product version held by
 * MainWindowViewModel.Instance. Most setters store into the options object and broadcast
 * TransfersOptionChangedMessage, and each TransferOptionViewModel listens for that message and
 * re-raises notifications for four properties so bound controls re-read the model. Changing the
 * file format rebuilds the bit depth list, because one format drops the "32" entry.
 */
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace elvezo.ViewModels.Options
{
    /// <summary>
    /// Entry for one sample rate choice; IsEnabled starts true, so an entry stays selectable unless
    /// a version rule clears it.
    /// </summary>
    public class SampleRateViewModel : ReactiveUI.ReactiveObject
    {
        private bool _IsEnabled = true;
        private string _Name = "";

        public bool IsEnabled
        {
            get => _IsEnabled;
            set => this.RaiseAndSetIfChanged(ref _IsEnabled, value);
        }

        public string Name
        {
            get => _Name;
            set => this.RaiseAndSetIfChanged(ref _Name, value);
        }
    }

    public class BitDepthViewModel : ReactiveUI.ReactiveObject
    {
        private string _Name;
        private bool _IsEnabled = true;

        public bool IsEnabled
        {
            get => _IsEnabled;
            set => this.RaiseAndSetIfChanged(ref _IsEnabled, value);
        }

        public string Name
        {
            get => _Name;
            set => this.RaiseAndSetIfChanged(ref _Name, value);
        }
    }

    internal class TransferOptionViewModel : ReactiveUI.ReactiveObject
    {
        public static TransferOptionViewModel Instance;

        /// <summary>
        /// Captured once at construction; IdxTransferQuality, IsCreateUniqueFilenames and
        /// IsForceReference go through this reference, while the other index properties re-read
        /// Models.elvezoOptions.Instance.TransfersOption on each access.
        /// </summary>
        private Models.Options.TransfersOption _TransfersOption = Models.elvezoOptions.Instance.TransfersOption;
        private List<BitDepthViewModel> _BitDepthList = new();

        /// <summary>
        /// Becomes true on any property change raised after the constructor attaches its handler;
        /// nothing here resets it.
        /// </summary>
        public bool IsDirty = false;

        public TransferOptionViewModel()
        {
            Instance = this;
            // Runs before the PropertyChanged handler is attached, so building the initial list
            // does not set IsDirty.
            SetBitDepthList();
            PropertyChanged += TransferOptionViewModel_PropertyChanged;
            // Messages sent by this instance's own setters arrive here too, so every index change
            // also re-raises the four shared properties.
            ReactiveUI.MessageBus.Current.Listen<Models.Options.TransfersOptionChangedMessage>().Subscribe(_ =>
            {
                this.RaisePropertyChanged(nameof(IsForceReference));
                this.RaisePropertyChanged(nameof(IdxSampleRate));
                this.RaisePropertyChanged(nameof(IdxBitDepth));
                this.RaisePropertyChanged(nameof(IdxFileFormat));
            });
        }

        /// <summary>
        /// Builds the bit depth entries from GeneralDataService.BitDepthList unless a prepared list
        /// is passed in, which is then used unchanged. The current bit depth index is read first
        /// and written back after the list is replaced, so the selection is restored against the
        /// new list.
        /// </summary>
        public void SetBitDepthList(List<BitDepthViewModel> result = null)
        {
            var originalIdxBitDepth = Models.elvezoOptions.Instance.TransfersOption.IdxBitDepth;
            if (result == null)
            {
                result = new List<BitDepthViewModel>();
                var list = Model.GeneralDataService.BitDepthList.ToList();
                for (int i = 0; i < list.Count; i++)
                {
                    var item = new BitDepthViewModel()
                    {
                        Name = list[i],
                    };
                    if (MainWindowViewModel.Instance.Version == Model.Enum.VersionControl.Enterprise)
                        item.IsEnabled = true;
                    else
                    {
                        // Outside Enterprise only the last entry is disabled; with three entries,
                        // positions 0 and 1 are enabled and 2 is not.
                        if (i < list.Count - 1)
                            item.IsEnabled = true;
                        else
                            item.IsEnabled = false;
                    }

                    // Syncsdk not support 32bit
                    if (Models.elvezoOptions.Instance.TransfersOption.IdxFileFormat == (int)Model.Enum.TransferEncodeFormat.SyncSDK && item.Name == "32")
                        continue;

                    // The skip happens after enablement is decided, so with SyncSDK every entry
                    // after "32" moves down one position in the result.
                    result.Add(item);
                }
            }

            BitDepthList = result; // Must first set there, or the RaisePropertyChanged will not take effect
            // The stored index is unchanged here, so RaiseAndSetIfChanged raises nothing; the
            // setter still sends TransfersOptionChangedMessage, which the subscription turns into
            // a fresh IdxBitDepth notification.
            IdxBitDepth = originalIdxBitDepth;
        }

        private void TransferOptionViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            IsDirty = true;
        }

        /// <summary>
        /// Rebuilt on every read. Enterprise enables all rates, Pro disables the last two and
        /// Starter or lower the last four; any other version keeps every entry enabled. With eight
        /// rates, Pro enables positions 0 to 5 and Starter 0 to 3.
        /// </summary>
        public List<SampleRateViewModel> SampleRates
        {
            get
            {
                var result = new List<SampleRateViewModel>();
                var list = Model.GeneralDataService.TransferSampleRateList.Select(x => x.Title).ToList();
                for (int i = 0; i < list.Count; i++)
                {
                    var item = new SampleRateViewModel()
                    {
                        Name = list[i],
                    };
                    if (MainWindowViewModel.Instance.Version == Model.Enum.VersionControl.Enterprise)
                        item.IsEnabled = true;
                    else if (MainWindowViewModel.Instance.Version == Model.Enum.VersionControl.Pro)
                    {
                        if (i < list.Count - 2)
                            item.IsEnabled = true;
                        else
                            item.IsEnabled = false;
                    }
                    else if (MainWindowViewModel.Instance.Version <= Model.Enum.VersionControl.Starter)
                    {
                        if (i < list.Count - 4)
                            item.IsEnabled = true;
                        else
                            item.IsEnabled = false;
                    }

                    result.Add(item);
                }
                return result;
            }
        }

        public int IdxSampleRate
        {
            get => Models.elvezoOptions.Instance.TransfersOption.IdxSampleRate;
            set
            {
                // RaiseAndSetIfChanged takes the model field by ref, so the value lands in the
                // options object itself; the message below is sent even when the value is
                // unchanged.
                this.RaiseAndSetIfChanged(ref Models.elvezoOptions.Instance.TransfersOption.IdxSampleRate, value);
                ReactiveUI.MessageBus.Current.SendMessage(new Models.Options.TransfersOptionChangedMessage());
            }
        }

        public List<BitDepthViewModel> BitDepthList
        {
            get => _BitDepthList;
            set => this.RaiseAndSetIfChanged(ref _BitDepthList, value);
        }

        public int IdxBitDepth
        {
            get => Models.elvezoOptions.Instance.TransfersOption.IdxBitDepth;
            set
            {
                this.RaiseAndSetIfChanged(ref Models.elvezoOptions.Instance.TransfersOption.IdxBitDepth, value);
                ReactiveUI.MessageBus.Current.SendMessage(new Models.Options.TransfersOptionChangedMessage());
            }
        }

        public List<string> FileFormatList
        {
            get => Model.GeneralDataService.FileFormatList.ToList();
        }

        public int IdxFileFormat
        {
            get => Models.elvezoOptions.Instance.TransfersOption.IdxFileFormat;
            set
            {
                this.RaiseAndSetIfChanged(ref Models.elvezoOptions.Instance.TransfersOption.IdxFileFormat, value);
                ReactiveUI.MessageBus.Current.SendMessage(new Models.Options.TransfersOptionChangedMessage());

                // Because SyncSDK not support 32bit, so need force bitdepth 24bit and refresh the bitdepth list
                if (value == (int)Model.Enum.TransferEncodeFormat.SyncSDK && IdxBitDepth == (int)Model.Enum.TransferBitDepth.BitDepth32)
                    IdxBitDepth = (int)Model.Enum.TransferBitDepth.BitDepth24;

                // Runs after the format and any forced bit depth are stored, because
                // SetBitDepthList reads both from the options object to decide which entries to
                // keep and which index to restore.
                this.SetBitDepthList();
            }
        }

        public List<string> TransferQualities
        {
            get => Model.GeneralDataService.TransferQualitieList.Select(x => x.Title).ToList();
        }

        public int IdxTransferQuality
        {
            get => _TransfersOption.IdxTransferQuality;
            // Unlike the index setters above, this and IsCreateUniqueFilenames send no
            // TransfersOptionChangedMessage.
            set => this.RaiseAndSetIfChanged(ref _TransfersOption.IdxTransferQuality, value);
        }

        public bool IsCreateUniqueFilenames
        {
            get => _TransfersOption.IsCreateUniqueFilenames;
            set => this.RaiseAndSetIfChanged(ref _TransfersOption.IsCreateUniqueFilenames, value);
        }

        public bool IsForceReference
        {
            get => _TransfersOption.IsForceReference;
            set 
            {
                this.RaiseAndSetIfChanged(ref _TransfersOption.IsForceReference, value);
                ReactiveUI.MessageBus.Current.SendMessage(new Models.Options.TransfersOptionChangedMessage());
            }
        }
    }
}
