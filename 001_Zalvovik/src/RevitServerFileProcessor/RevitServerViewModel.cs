/*
 * Backs the Revit Server window: it holds the server tree, a list of chosen models and an info
 * text, and routes UI commands to RevitServerService. Connect loads the tree, and SelectNode fills
 * InfoText with server, folder or model details. AddModel turns a model node into a list item with
 * an RSN path and a relative local path. The export commands check the list and the target folder,
 * then run one service call per selected item under a progress window. ServerName and FolderPath
 * persist to user settings on every assignment, and SelectAllFiles is kept in step with item
 * selections.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.UI;
using Core;
using Core.Mvvm;
using data;
using Core.Progress;

namespace RevitServerFileProcessor
{
    public class RevitServerViewModel : ObservableObject
    {
        private readonly UIApplication _uiApp;
        private readonly RevitServerService _service;
        private string _serverName;
        private string _folderPath;
        private string _infoText;
        private bool _selectAllFiles;

        public RevitServerViewModel(ExternalCommandData commandData)
        {
            _uiApp = commandData.Application;
            _service = new RevitServerService(_uiApp);
            _serverName = Zalvovik.RevitServer.Settings.Default.ServerPath;
            _folderPath = Zalvovik.RevitServer.Settings.Default.FolderPath;
            _infoText = string.Empty;

            ConnectCommand = new RelayCommand(Connect);
            SelectFolderCommand = new RelayCommand(SelectFolder);
            ExportFilesCommand = new RelayCommand(ExportFiles);
            ExportLogsCommand = new RelayCommand(ExportLogs);
            RemoveSelectedCommand = new RelayCommand(RemoveSelected);
            ClearListCommand = new RelayCommand(ClearList);
            RemoveFileCommand = new RelayCommand<RevitServerFileItem>(RemoveFile);
            OpenFolderCommand = new RelayCommand<RevitServerFileItem>(OpenFolder);
        }

        public string ServerName
        {
            get { return _serverName; }
            set
            {
                _serverName = value;
                Zalvovik.RevitServer.Settings.Default.ServerPath = value;
                Zalvovik.RevitServer.Settings.Default.Save();
                OnPropertyChanged("ServerName");
            }
        }

        public string FolderPath
        {
            get { return _folderPath; }
            set
            {
                _folderPath = value;
                Zalvovik.RevitServer.Settings.Default.FolderPath = value;
                Zalvovik.RevitServer.Settings.Default.Save();
                OnPropertyChanged("FolderPath");
            }
        }

        public string InfoText
        {
            get { return _infoText; }
            set
            {
                _infoText = value;
                OnPropertyChanged("InfoText");
            }
        }

        public bool SelectAllFiles
        {
            get { return _selectAllFiles; }
            // Setting this pushes the value to every listed item; the equality guard keeps a
            // repeated value from rewriting item selections. UpdateSelectAllState changes the
            // backing field directly, so recomputing the flag never runs this loop.
            set
            {
                if (_selectAllFiles == value)
                {
                    return;
                }

                _selectAllFiles = value;
                foreach (var item in FilesToProcess)
                {
                    item.IsSelected = value;
                }

                OnPropertyChanged("SelectAllFiles");
            }
        }

        public ObservableCollection<RevitServerNode> Nodes { get; } = new ObservableCollection<RevitServerNode>();

        public ObservableCollection<RevitServerFileItem> FilesToProcess { get; } = new ObservableCollection<RevitServerFileItem>();

        public ICommand ConnectCommand { get; }

        public ICommand SelectFolderCommand { get; }

        public ICommand ExportFilesCommand { get; }

        public ICommand ExportLogsCommand { get; }

        public ICommand RemoveSelectedCommand { get; }

        public ICommand ClearListCommand { get; }

        public ICommand RemoveFileCommand { get; }

        public ICommand OpenFolderCommand { get; }

        /// <summary>
        /// Null is ignored. Server and folder nodes show their properties, and any other node type
        /// is treated as a model and shows its history. A request error is shown in a message box
        /// and leaves InfoText as it was.
        /// </summary>
        public void SelectNode(RevitServerNode node)
        {
            if (node == null)
            {
                return;
            }

            try
            {
                if (node.ItemType == RevitServerItemType.Server)
                {
                    InfoText = _service.GetServerInfo(ServerName);
                    return;
                }

                if (node.ItemType == RevitServerItemType.Folder)
                {
                    InfoText = _service.GetFolderInfo(ServerName, node.RequestPath);
                    return;
                }

                InfoText = _service.GetModelHistory(ServerName, node.RequestPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Failed to retrieve data");
            }
        }

        public void AddModel(RevitServerNode node)
        {
            if (node == null || node.ItemType != RevitServerItemType.Model)
            {
                return;
            }

            var serverText = ServerName.Replace("/", "");
            var filePath = node.FullPath.Replace("|", "/").Replace("Server", "RSN://" + serverText);
            var requestPath = node.FullPath.Replace("|", "\\").Replace("Server\\", "");

            // Duplicates are found by RSN path, so a model is listed at most once.
            if (FilesToProcess.Any(item => item.FilePath == filePath))
            {
                MessageBox.Show("Файл уже добавлен в список");
                return;
            }

            // New entries start selected, and then the select-all flag is recomputed from the
            // whole list.
            FilesToProcess.Add(new RevitServerFileItem
            {
                IsSelected = true,
                FileName = node.Name,
                FilePath = filePath,
                RequestPath = requestPath
            });

            UpdateSelectAllState();
        }

        /// <summary>
        /// Replaces the tree with a fresh full load and selects the root so its server properties
        /// appear at once. If loading fails, the tree stays empty because it was cleared first.
        /// </summary>
        private void Connect()
        {
            try
            {
                Nodes.Clear();

                foreach (var node in _service.LoadRootContents(ServerName))
                {
                    Nodes.Add(node);
                }

                SelectNode(Nodes.FirstOrDefault());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Failed to retrieve data");
            }
        }

        private void SelectFolder()
        {
            // A blank or whitespace result keeps the current folder; any other result is saved
            // through the FolderPath setter.
            var selectedPath = FolderPickerService.PickFolder(FolderPath);
            if (!string.IsNullOrWhiteSpace(selectedPath))
            {
                FolderPath = selectedPath;
            }
        }

        private void ExportFiles()
        {
            // This only checks that the list is not empty; whether any item is selected is checked
            // later in ExecuteWithProgress. A missing target folder opens the folder picker, and
            // the export stops if no existing folder results.
            if (!EnsureFilesSelected("Список моделей для открытия пуст"))
            {
                return;
            }

            if (!EnsureTargetFolder())
            {
                return;
            }

            ExecuteWithProgress(
                "Выгрузка файлов с Revit Server",
                "Выполняется копирование моделей на диск.",
                selectedItem => _service.CopyModel(selectedItem, FolderPath),
                "Файлы пересохранены");
        }

        private void ExportLogs()
        {
            if (!EnsureFilesSelected("Список моделей для выгрузки логов пуст"))
            {
                return;
            }

            if (!EnsureTargetFolder())
            {
                return;
            }

            ExecuteWithProgress(
                "Выгрузка логов Revit Server",
                "Выполняется сохранение истории моделей в текстовые файлы.",
                selectedItem => _service.WriteHistoryLog(ServerName, selectedItem, FolderPath),
                "Логи выгружены");
        }

        private void RemoveSelected()
        {
            // Takes a snapshot to an array first, because removing from the collection while
            // enumerating it would throw.
            var selected = FilesToProcess.Where(item => item.IsSelected).ToArray();
            foreach (var item in selected)
            {
                FilesToProcess.Remove(item);
            }

            UpdateSelectAllState();
        }

        private void ClearList()
        {
            FilesToProcess.Clear();
            UpdateSelectAllState();
        }

        private void RemoveFile(RevitServerFileItem item)
        {
            if (item == null)
            {
                return;
            }

            FilesToProcess.Remove(item);
            UpdateSelectAllState();
        }

        /// <summary>
        /// Public wrappers let code outside the command bindings reach the private handlers.
        /// </summary>
        public void OpenFileFolder(RevitServerFileItem item)
        {
            OpenFolder(item);
        }

        public void RemoveFileFromList(RevitServerFileItem item)
        {
            RemoveFile(item);
        }

        /// <summary>
        /// Opens the folder where CopyModel places this item, e.g. "D:\Out\A" for "A\m.rvt". Until
        /// that folder exists, a message is shown instead.
        /// </summary>
        private void OpenFolder(RevitServerFileItem item)
        {
            var folderPath = ResolveLocalFolder(item);
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            {
                MessageBox.Show("Папка для этого файла еще не создана.");
                return;
            }

            Process.Start(new ProcessStartInfo { FileName = folderPath, UseShellExecute = true });
        }

        private bool EnsureFilesSelected(string message)
        {
            if (!FilesToProcess.Any())
            {
                MessageBox.Show(message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true when FolderPath exists; otherwise it offers the picker once and checks
        /// again.
        /// </summary>
        private bool EnsureTargetFolder()
        {
            if (Directory.Exists(FolderPath))
            {
                return true;
            }

            SelectFolder();
            return Directory.Exists(FolderPath);
        }

        /// <summary>
        /// Runs the action on each selected item in list order, on the calling thread, behind a
        /// modeless progress window. The selection is snapshotted, so list changes during the run
        /// do not affect it.
        /// </summary>
        private void ExecuteWithProgress(
            string title,
            string message,
            Action<RevitServerFileItem> action,
            string completionMessage)
        {
            var selectedItems = FilesToProcess.Where(item => item.IsSelected).ToArray();
            if (selectedItems.Length == 0)
            {
                MessageBox.Show("Не выбрано ни одного файла.");
                return;
            }

            var progressViewModel = new OperationProgressViewModel
            {
                WindowTitle = title,
                Message = message,
                StageText = "Обработка файлов",
                StatusText = "Подготовка",
                Progress = 0,
                ProgressMax = selectedItems.Length,
                ProgressText = $"0 / {selectedItems.Length}",
                CanCancel = false
            };

            var progressWindow = new OperationProgressWindow(progressViewModel, RevitWindowHandleHelper.GetMainWindowHandle(_uiApp));
            progressWindow.Show();

            try
            {
                for (var index = 0; index < selectedItems.Length; index++)
                {
                    var item = selectedItems[index];
                    // Progress advances before the action runs, so "2 / 5" means the second of
                    // five items is being processed.
                    progressViewModel.Progress = index + 1;
                    progressViewModel.ProgressText = $"{index + 1} / {selectedItems.Length}";
                    progressViewModel.StatusText = item.FileName;
                    // Dispatching an empty action at Background priority first lets
                    // higher-priority pending work such as layout and rendering run. This repaints
                    // the progress window even though the loop blocks the UI thread.
                    System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(
                        System.Windows.Threading.DispatcherPriority.Background,
                        new Action(() => { }));

                    action(item);
                }
            }
            catch (Exception ex)
            {
                // The first failing item stops the loop. Items before it stay processed, the error
                // is shown, the finally block closes the progress window, and the completion
                // message is skipped.
                TaskDialog.Show("Error!", ex.Message);
                return;
            }
            finally
            {
                progressWindow.Close();
            }

            TaskDialog.Show("Готово", completionMessage);
        }

        /// <summary>
        /// Returns the directory part of FolderPath combined with the item's relative path. It
        /// falls back to FolderPath for a null item, a blank FolderPath or a path with no directory
        /// part.
        /// </summary>
        private string ResolveLocalFolder(RevitServerFileItem item)
        {
            if (item == null || string.IsNullOrWhiteSpace(FolderPath))
            {
                return FolderPath;
            }

            var fullPath = Path.Combine(FolderPath, item.RequestPath);
            var directory = Path.GetDirectoryName(fullPath);
            return string.IsNullOrWhiteSpace(directory) ? FolderPath : directory;
        }

        private void UpdateSelectAllState()
        {
            // True only for a non-empty list whose items are all selected, so an empty list gives
            // false. Notification is raised only when the value changes.
            var allSelected = FilesToProcess.Count > 0 && FilesToProcess.All(item => item.IsSelected);
            if (_selectAllFiles != allSelected)
            {
                _selectAllFiles = allSelected;
                OnPropertyChanged("SelectAllFiles");
            }
        }
    }
}
