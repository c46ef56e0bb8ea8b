/*
 * Collects the parameters for a window family from a dialog, seeds them from the saved user
 * settings with fixed fallbacks, and checks them live. Each input setter raises change notices for
 * itself and for ValidationMessage, and asks WPF to re-query commands, so CanCreate re-runs
 * GetValidationMessage after every edit. On Create the text fields are parsed into a
 * WindowMakerOptions, written back to the settings, and CloseWindow is called with true; Cancel
 * calls it with false. Options stays null until a Create succeeds.
 */
using Core.Mvvm;
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;
using System.Windows.Input;

namespace Zalvovik.WindowsMaker
{
    internal sealed class WindowMakerViewModel : ObservableObject
    {
        /// <summary>
        /// The same synchronized Default instance that WindowMakerWindow uses for its size and
        /// position, so both classes write to one settings store.
        /// </summary>
        private readonly WindowMakerSettings _settings = WindowMakerSettings.Default;
        
        private string _templatePath;
        private string _outputPath;
        /// <summary>
        /// Sizes are kept as raw text so that invalid input stays in the box and only blocks
        /// Create; it is parsed only during validation and in TryBuildOptions.
        /// </summary>
        private string _frameWidthText;
        private string _frameDepthText;
        private string _glassDepthText;
        private string _muntinWidthText;
        private string _muntinDepthText;
        private string _frameMaterialName;
        private string _glassMaterialName;
        private bool _openFamilyAfterCreation;

        public WindowMakerViewModel(string defaultTemplatePath, string defaultOutputPath)
        {
            _templatePath = string.IsNullOrWhiteSpace(_settings.TemplatePath) ? defaultTemplatePath : _settings.TemplatePath;
            _outputPath = string.IsNullOrWhiteSpace(_settings.OutputPath) ? defaultOutputPath : _settings.OutputPath;
            // A stored value of zero or less falls back to the built-in size, so a 0 gives "80"
            // here, while a stored 12.5 gives "12.5".
            _frameWidthText = FormatNumber(_settings.FrameWidthMm <= 0 ? 80.0 : _settings.FrameWidthMm);
            _frameDepthText = FormatNumber(_settings.FrameDepthMm <= 0 ? 80.0 : _settings.FrameDepthMm);
            _glassDepthText = FormatNumber(_settings.GlassDepthMm <= 0 ? 20.0 : _settings.GlassDepthMm);
            _muntinWidthText = FormatNumber(_settings.MuntinWidthMm <= 0 ? 40.0 : _settings.MuntinWidthMm);
            _muntinDepthText = FormatNumber(_settings.MuntinDepthMm <= 0 ? 50.0 : _settings.MuntinDepthMm);
            _frameMaterialName = string.IsNullOrWhiteSpace(_settings.FrameMaterialName) ? "Материал рамы" : _settings.FrameMaterialName;
            _glassMaterialName = string.IsNullOrWhiteSpace(_settings.GlassMaterialName) ? "Стекло" : _settings.GlassMaterialName;
            _openFamilyAfterCreation = _settings.OpenFamilyAfterCreation;

            BrowseTemplateCommand = new RelayCommand(BrowseTemplate);
            BrowseOutputCommand = new RelayCommand(BrowseOutput);
            // Create can run only while CanCreate returns true, that is, while ValidationMessage
            // is empty.
            CreateCommand = new RelayCommand(Create, CanCreate);
            CancelCommand = new RelayCommand(Cancel);
        }

        /// <summary>
        /// Set by the window. Because it is called through ?., Create and Cancel do nothing visible
        /// when no window has set it.
        /// </summary>
        public Action<bool?> CloseWindow { get; set; }
        public ICommand BrowseTemplateCommand { get; }
        public ICommand BrowseOutputCommand { get; }
        public ICommand CreateCommand { get; }
        public ICommand CancelCommand { get; }

        public string TemplatePath
        {
            get => _templatePath;
            // Every assignment raises notices, even when the value is unchanged.
            set
            {
                _templatePath = value;
                OnPropertyChanged(nameof(TemplatePath));
                OnInputChanged();
            }
        }

        public string OutputPath
        {
            get => _outputPath;
            set
            {
                _outputPath = value;
                OnPropertyChanged(nameof(OutputPath));
                OnInputChanged();
            }
        }

        public string FrameWidthText
        {
            get => _frameWidthText;
            set
            {
                _frameWidthText = value;
                OnPropertyChanged(nameof(FrameWidthText));
                OnInputChanged();
            }
        }

        public string FrameDepthText
        {
            get => _frameDepthText;
            set
            {
                _frameDepthText = value;
                OnPropertyChanged(nameof(FrameDepthText));
                OnInputChanged();
            }
        }

        public string GlassDepthText
        {
            get => _glassDepthText;
            set
            {
                _glassDepthText = value;
                OnPropertyChanged(nameof(GlassDepthText));
                OnInputChanged();
            }
        }

        public string MuntinWidthText
        {
            get => _muntinWidthText;
            set
            {
                _muntinWidthText = value;
                OnPropertyChanged(nameof(MuntinWidthText));
                OnInputChanged();
            }
        }

        public string MuntinDepthText
        {
            get => _muntinDepthText;
            set
            {
                _muntinDepthText = value;
                OnPropertyChanged(nameof(MuntinDepthText));
                OnInputChanged();
            }
        }

        public string FrameMaterialName
        {
            get => _frameMaterialName;
            set
            {
                _frameMaterialName = value;
                OnPropertyChanged(nameof(FrameMaterialName));
                OnInputChanged();
            }
        }

        public string GlassMaterialName
        {
            get => _glassMaterialName;
            set
            {
                _glassMaterialName = value;
                OnPropertyChanged(nameof(GlassMaterialName));
                OnInputChanged();
            }
        }

        public bool OpenFamilyAfterCreation
        {
            get => _openFamilyAfterCreation;
            // No OnInputChanged call, since this flag plays no part in validation.
            set
            {
                _openFamilyAfterCreation = value;
                OnPropertyChanged(nameof(OpenFamilyAfterCreation));
            }
        }

        public WindowMakerOptions Options { get; private set; }

        /// <summary>
        /// Recomputed on every read, including File.Exists and Directory.Exists checks. An empty
        /// string means the input is valid.
        /// </summary>
        public string ValidationMessage => GetValidationMessage();

        private void BrowseTemplate()
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Шаблон семейства окна (*.rft)|*.rft|Все файлы (*.*)|*.*",
                FileName = TemplatePath
            };
            
            // A cancelled dialog leaves the path as it was. The assignment goes through the
            // property so that validation refreshes.
            if (dialog.ShowDialog() != true) return;
            TemplatePath = dialog.FileName;
        }

        private void BrowseOutput()
        {
            // Proposes "window.rfa" when no path is set yet. OverwritePrompt makes the user
            // confirm before picking an existing file.
            var dialog = new SaveFileDialog
            {
                Filter = "Семейство Revit (*.rfa)|*.rfa",
                FileName = string.IsNullOrWhiteSpace(OutputPath) ? "window.rfa" : OutputPath,
                OverwritePrompt = true
            };
            
            if (dialog.ShowDialog() != true) return;
            OutputPath = dialog.FileName;
        }

        private bool CanCreate()
        {
            return string.IsNullOrWhiteSpace(ValidationMessage);
        }

        private void Create()
        {
            // TryBuildOptions repeats the validation, so input that changed after the button state
            // was last checked cannot yield options.
            if (!TryBuildOptions(out var options)) return;

            // Options are stored and saved before the close call, so they are in place once the
            // dialog result is set.
            Options = options;
            SaveSettings(options);
            CloseWindow?.Invoke(true);
        }

        private void Cancel()
        {
            CloseWindow?.Invoke(false);
        }

        private bool TryBuildOptions(out WindowMakerOptions options)
        {
            options = null;
            // Validation runs first, then the same texts are parsed again to get the numbers. By
            // then each parse should succeed, since the same rule has already passed.
            if (!string.IsNullOrWhiteSpace(ValidationMessage)) return false;

            if (!TryParsePositive(FrameWidthText, out var frameWidthMm)
                || !TryParsePositive(FrameDepthText, out var frameDepthMm)
                || !TryParsePositive(GlassDepthText, out var glassDepthMm)
                || !TryParsePositive(MuntinWidthText, out var muntinWidthMm)
                || !TryParsePositive(MuntinDepthText, out var muntinDepthMm))
            {
                return false;
            }

            options = new WindowMakerOptions
            {
                TemplatePath = TemplatePath,
                OutputPath = OutputPath,
                FrameWidthMm = frameWidthMm,
                FrameDepthMm = frameDepthMm,
                GlassDepthMm = glassDepthMm,
                MuntinWidthMm = muntinWidthMm,
                MuntinDepthMm = muntinDepthMm,
                FrameMaterialName = NormalizeMaterialName(FrameMaterialName),
                GlassMaterialName = NormalizeMaterialName(GlassMaterialName),
                OpenFamilyAfterCreation = OpenFamilyAfterCreation
            };
            return true;
        }

        private void OnInputChanged()
        {
            OnPropertyChanged(nameof(ValidationMessage));
            // Prompts WPF to re-query command states, so commands such as Create re-check whether
            // they can run.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure is returned. An empty template path
        /// therefore shows the template message even if the sizes are also invalid.
        /// </summary>
        private string GetValidationMessage()
        {
            if (string.IsNullOrWhiteSpace(TemplatePath))
                return "Выберите шаблон семейства окна.";

            if (!File.Exists(TemplatePath))
                return "Файл шаблона не найден. Выберите существующий файл .rft.";

            if (string.IsNullOrWhiteSpace(OutputPath))
                return "Укажите путь сохранения семейства.";

            // A bare file name such as "window.rfa" has an empty directory part and fails here.
            string outputDirectory = Path.GetDirectoryName(OutputPath);
            if (string.IsNullOrWhiteSpace(outputDirectory) || !Directory.Exists(outputDirectory))
                return "Папка сохранения семейства не найдена.";

            // The out values are discarded; only success matters here.
            if (!TryParsePositive(FrameWidthText, out _)
                || !TryParsePositive(FrameDepthText, out _)
                || !TryParsePositive(GlassDepthText, out _)
                || !TryParsePositive(MuntinWidthText, out _)
                || !TryParsePositive(MuntinDepthText, out _))
            {
                return "Все размеры профилей должны быть положительными числами.";
            }

            if (string.IsNullOrWhiteSpace(FrameMaterialName)
                || string.IsNullOrWhiteSpace(GlassMaterialName))
            {
                return "Укажите материалы рамы и стекла.";
            }

            return string.Empty;
        }

        private void SaveSettings(WindowMakerOptions options)
        {
            // The parsed values are saved, not the typed text, so "12,5" is stored as 12.5 and
            // shown as "12.5" next time.
            _settings.TemplatePath = options.TemplatePath;
            _settings.OutputPath = options.OutputPath;
            _settings.FrameWidthMm = options.FrameWidthMm;
            _settings.FrameDepthMm = options.FrameDepthMm;
            _settings.GlassDepthMm = options.GlassDepthMm;
            _settings.MuntinWidthMm = options.MuntinWidthMm;
            _settings.MuntinDepthMm = options.MuntinDepthMm;
            _settings.FrameMaterialName = options.FrameMaterialName;
            _settings.GlassMaterialName = options.GlassMaterialName;
            _settings.OpenFamilyAfterCreation = options.OpenFamilyAfterCreation;
            _settings.Save();
        }

        private static bool TryParsePositive(string text, out double value)
        {
            // The comma is replaced by a dot before the invariant parse, so "12,5" gives 12.5.
            // NumberStyles.Float accepts surrounding spaces, a sign and an exponent ("1e2" gives
            // 100), but no thousands separator. Null, "0" and "-5" all fail the check for a value
            // above zero.
            string normalized = (text ?? string.Empty).Trim().Replace(',', '.');
            return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && value > 0;
        }

        private static string FormatNumber(double value)
        {
            // Up to three decimals with no trailing zeros: 80 gives "80" and 12.3456 gives
            // "12.346". The output always uses a dot, which TryParsePositive reads back.
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string NormalizeMaterialName(string materialName)
        {
            // Null becomes an empty string.
            return (materialName ?? string.Empty).Trim();
        }
    }
}
