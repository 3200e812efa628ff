using System.Collections.Generic;
using Avalonia.Media;
using elvezo.Model;

namespace elvezo.Models.Options
{
    /// <summary>
    /// Theme (hue, saturation, light, accent, meter and waveform colours) and alert-sound settings.
    /// A colour name picks one of the preset colours; "Custom" uses the stored colour value.
    /// The alerts hold sound names (files in Assets/Sounds without .wav); AlertSoundList is filled
    /// at start-up from that folder and is not saved.
    /// </summary>
    public class PersonalizeOption
    {
        public int Hue = 210;
        public int Saturation = 50;
        public int Light = 50;
        public string AccentColorName = "Green";
        public uint AccentColor = GeneralDataService.GreenColor;
        public string MeterColorName = "Green";
        public uint MeterColor = GeneralDataService.MeterGreenColor;
        public string WaveformColorName = "Green";
        public uint WaveformColor = GeneralDataService.WaveformGreenColor;
        public bool IsMonochromeIcons;
        public bool IsSystemSoundActive = true;
        public bool IsDefaultNotifySound;
        public double Volume = 50;
        public string InfoAlert = "";
        public string SuccessAlert = "";
        public string QuestionAlert = "";
        public string WarningAlert = "";
        public string ErrorAlert = "";

        [System.Xml.Serialization.XmlIgnore]
        public List<AlertSound> AlertSoundList = new List<AlertSound>();

        /// <summary>
        /// Saturation and Light as theme offsets: 50 gives 0, the range ends give -1 and 1.
        /// </summary>
        public float GetSaturationF() => (Saturation - 50) / 50f;
        public float GetLightF() => (Light - 50) / 50f;

        public Color? GetAccentColor() => GetAccentColorByName(AccentColorName);

        public Color? GetAccentColorByName(string name)
        {
            return name switch
            {
                "Blue" => Color.FromUInt32(GeneralDataService.BlueColor),
                "Green" => Color.FromUInt32(GeneralDataService.GreenColor),
                "Gray" => Color.FromUInt32(GeneralDataService.GrayColor),
                "Purple" => Color.FromUInt32(GeneralDataService.PurpleColor),
                "Custom" => Color.FromUInt32(AccentColor),
                _ => null
            };
        }

        public IBrush GetMeterColorBrush()
        {
            uint color = MeterColorName switch
            {
                "Blue" => GeneralDataService.BlueColor,
                "Gray" => GeneralDataService.GrayColor,
                "Purple" => GeneralDataService.PurpleColor,
                "Custom" => MeterColor,
                _ => GeneralDataService.MeterGreenColor
            };
            return new SolidColorBrush(Color.FromUInt32(color));
        }

        /// <summary>
        /// The preset waveform colours carry no alpha byte, so the brush is made opaque.
        /// </summary>
        public IBrush GetWaveformColorBrush()
        {
            uint color = WaveformColorName switch
            {
                "Blue" => GeneralDataService.WaveformBlueColor,
                "Gray" => GeneralDataService.WaveformGrayColor,
                "Purple" => GeneralDataService.WaveformPurpleColor,
                "Custom" => WaveformColor,
                _ => GeneralDataService.WaveformGreenColor
            };
            var c = Color.FromUInt32(color);
            return new SolidColorBrush(new Color(255, c.R, c.G, c.B));
        }

        /// <summary>
        /// type is an AlertSoundType value (Info, Success, Question, Warning, Error).
        /// </summary>
        private string GetAlert(int type) => type switch
        {
            0 => InfoAlert,
            1 => SuccessAlert,
            2 => QuestionAlert,
            3 => WarningAlert,
            _ => ErrorAlert
        };

        private void SetAlert(int type, string name)
        {
            switch (type)
            {
                case 0: InfoAlert = name; break;
                case 1: SuccessAlert = name; break;
                case 2: QuestionAlert = name; break;
                case 3: WarningAlert = name; break;
                default: ErrorAlert = name; break;
            }
        }

        /// <summary>
        /// Index in AlertSoundList of the sound set for the alert type; 0 when it is not in the list.
        /// </summary>
        public int GetAlertSoundIndex(int type)
        {
            int idx = AlertSoundList.FindIndex(x => x.Name == GetAlert(type));
            return idx < 0 ? 0 : idx;
        }

        public void SetAlertSound(int index, int type)
        {
            if (index >= 0 && index < AlertSoundList.Count)
                SetAlert(type, AlertSoundList[index].Name);
        }

        /// <summary>
        /// Every alert whose sound is not in the list gets the sound named like its type
        /// ("Info", "Error", ...) when there is one, else the first sound.
        /// </summary>
        public void SetDefaultAlertSound()
        {
            if (AlertSoundList.Count == 0)
                return;
            string[] typeNames = { "Info", "Success", "Question", "Warning", "Error" };
            for (int type = 0; type < typeNames.Length; type++)
            {
                if (AlertSoundList.Exists(x => x.Name == GetAlert(type)))
                    continue;
                var sound = AlertSoundList.Find(x => x.Name == typeNames[type]) ?? AlertSoundList[0];
                SetAlert(type, sound.Name);
            }
        }
    }
}
