/*
 * Drives the family export dialog. The user ticks categories and picks a folder; Export then saves
 * every editable family of the document whose category is ticked as an .rfa file in a subfolder
 * named after the category. SavePath is forwarded to MainPrModel, which keeps it in settings, so
 * the folder is remembered across sessions. A progress window is updated while the loop runs.
 * Families that cannot be edited are listed by name in the final message. Finally the folder opens
 * in Explorer and the dialog closes through CloseWindow.
 */
using Autodesk.Revit.DB;
using Core.Mvvm;
using Core.Progress;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;

namespace ExportFamilies
{
    /// <summary>
    /// ViewModel для окна экспорта семейств
    /// </summary>
    public class FamilyExtractorViewModel : ObservableObject
    {
        private readonly MainPrModel _model;

        /// <summary>
        /// Действие для закрытия окна
        /// </summary>
        public Action CloseWindow { get; set; }

        /// <summary>
        /// Путь для сохранения экспортированных семейств
        /// </summary>
        public string SavePath
        {
            get => _model.SavePath;
            set
            {
                _model.SavePath = value;
                OnPropertyChanged("SavePath");
            }
        }

        /// <summary>
        /// Коллекция категорий для экспорта
        /// </summary>
        public ObservableCollection<CategoryClass> Categories { get; }

        /// <summary>
        /// Команда выбора папки для сохранения
        /// </summary>
        public ICommand SelectFolderCommand { get; }

        /// <summary>
        /// Команда запуска экспорта
        /// </summary>
        public ICommand ExportCommand { get; }

        /// <summary>
        /// Инициализирует новый экземпляр ViewModel
        /// </summary>
        /// <param name="model">Модель данных окна</param>
        public FamilyExtractorViewModel(MainPrModel model)
        {
            _model = model;
            // Copies the model's list once. The CategoryClass objects are shared, so ticks reach
            // the model's items, but rows added to CategoriesIds later do not appear here.
            Categories = new ObservableCollection<CategoryClass>(model.CategoriesIds);

            SelectFolderCommand = new RelayCommand(SelectFolder, null);
            ExportCommand = new RelayCommand(Export, null);
        }

        /// <summary>
        /// Открывает диалоговое окно выбора папки для сохранения семейств
        /// </summary>
        private void SelectFolder()
        {
            FolderBrowserDialog folderDialog = new FolderBrowserDialog();
            if (folderDialog.ShowDialog() == DialogResult.OK)
            {
                // Добавляем обратный слеш для корректного формирования путей
                SavePath = folderDialog.SelectedPath + @"\";
            }
        }

        /// <summary>
        /// Выполняет экспорт семейств из проекта в выбранную папку
        /// </summary>
        private void Export()
        {
            // Проверка наличия выбранных категорий
            if (!Categories.Any(c => c.IsChecked))
            {
                MessageBox.Show("Выберите категории, семейства которых должны быть экспортированы");
                return;
            }

            // Проверка существования папки для сохранения
            if (!Directory.Exists(SavePath))
            {
                MessageBox.Show("Выберите папку для сохранения");
                SelectFolder();
                return;
            }

            // Every family is collected and filtering happens inside the loop, so the progress
            // count covers all families, including skipped ones.
            var families = new FilteredElementCollector(_model.Doc)
                .OfClass(typeof(Family))
                .Cast<Family>()
                .ToList();

            var progressViewModel = new OperationProgressViewModel
            {
                WindowTitle = "Экспорт семейств",
                Message = "Выполняется экспорт семейств из проекта",
                StageText = "Подготовка",
                StatusText = "Подготовка списка семейств",
                ProgressMax = families.Count,
                Progress = 0,
                ProgressText = families.Count == 0 ? string.Empty : "0%  00:00",
                CanCancel = false,
                IsIndeterminate = true
            };
            var progressWindow = new OperationProgressWindow(
                progressViewModel,
                Process.GetCurrentProcess().MainWindowHandle);
            progressWindow.Show();

            string exportedFamiliesMessage = "Экспорт произведен!";
            try
            {
                var exportStopwatch = Stopwatch.StartNew();
                progressViewModel.IsIndeterminate = false;
                progressViewModel.StageText = "Экспорт";
                for (int i = 0; i < families.Count; i++)
                {
                    var fam = families[i];
                    progressViewModel.Progress = i + 1;
                    // For example, the third of eight families gives (int)(3 / 8 * 100) = 37.
                    int percent = progressViewModel.ProgressMax > 0
                        ? (int)((double)progressViewModel.Progress / progressViewModel.ProgressMax * 100)
                        : 0;
                    progressViewModel.ProgressText = $"{percent}%  {exportStopwatch.Elapsed:mm\\:ss}";
                    progressViewModel.StatusText = $"Обработка семейства {i + 1} / {families.Count}";
                    // Invoking an empty action at Background priority lets this thread's
                    // dispatcher first process queued work of higher priority, such as layout and
                    // rendering of the progress window, before the next family is handled.
                    Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));

                    // Проверяем, что у семейства задана категория:
                    if (fam.FamilyCategory == null)
                    {
                        continue;
                    }

                    // Проверяем, попадает ли семейство в выбранные категории:
                    if (Categories.FirstOrDefault(c => c.Id == Core.Utils.GetValueOfID(fam.FamilyCategoryId))?.IsChecked != true)
                    {
                        continue;
                    }

                    // Families that cannot be opened for editing are not saved; only their names
                    // are collected for the final message.
                    if (fam.IsEditable)
                    {
                        SaveFamilyToDisk(fam);
                    }
                    else
                    {
                        exportedFamiliesMessage += Environment.NewLine + fam.Name;
                    }
                }
            }
            finally
            {
                // Closes the progress window even when an exception escapes the loop. That
                // exception still propagates, so the message box and Explorer are skipped.
                progressViewModel.CloseWindow?.Invoke();
            }

            MessageBox.Show(exportedFamiliesMessage);

            // Открываем папку с результатами в проводнике
            Process.Start(new ProcessStartInfo("explorer.exe", SavePath) { UseShellExecute = true });
            CloseWindow?.Invoke();
        }

        /// <summary>
        /// Сохраняет семейство в файл .rfa в указанной папке
        /// </summary>
        /// <param name="fam">Семейство для сохранения</param>
        private void SaveFamilyToDisk(Family fam)
        {
            // A path chosen through SelectFolder ends in a backslash, giving
            // <SavePath><category>\<family>.rfa. Family and category names are used unchanged.
            string savePath = SavePath + fam.FamilyCategory.Name + @"\";
            string saveName = savePath + fam.Name + ".rfa";

            // Создаем папку для категории, если она не существует
            if (!Directory.Exists(savePath))
                Directory.CreateDirectory(savePath);

            // EditFamily opens a separate family document, which is saved with overwrite and
            // closed without saving again. An exception here is swallowed, and the family is
            // neither saved nor named in the final message.
            try
            {
                // Открываем семейство для редактирования
                Document doc = _model.Doc.EditFamily(fam);

                // Сохраняем семейство в файл
                var options = new SaveAsOptions { OverwriteExistingFile = true };
                doc.SaveAs(saveName, options);

                // Закрываем документ без сохранения
                doc.Close(false);
            }
            catch
            {
                // Семейство несохранено
            }
        }
    }
}
