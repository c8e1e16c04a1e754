/*
 * Runs the main window's device configuration jobs: exporting device parameters as JSON into an
 * editable text, importing that text back into the device, writing CSV and XML exports, and
 * loading or saving the JSON text as a file. Each long job goes through ExecuteProcessor, which
 * builds a Processor from a factory that takes a cancellation token, runs it on the thread pool,
 * forwards its ProgressChanged events to the progress bar and log, and disposes it afterwards.
 * JsonConfiguration is shared: the export fills it and the import reads it. UsedFileFormat is set
 * when a file is loaded, and it decides which gateway importer the import builds.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Knx.Ets.Sdk;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelriBex.Ixmebex.ModbusConfigTool716.App.Properties;
using VelriBex.Ixmebex.ModbusConfigTool716.App.UI.Commands;
using VelriBex.Ixmebex.ModbusConfigTool716.App.UI.Helper;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.DebugExporters;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Devices;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.EventArgs;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Exceptions;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.ModbusGateway8861;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.ModbusGateway886;

namespace VelriBex.Ixmebex.ModbusConfigTool716.App.UI.ViewModels
{
    /// <summary>
    /// Exposes commands and bindable state to the view; each settable property raises
    /// OnPropertyChanged so bindings refresh.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        #region Private fields

        /// <summary>
        /// Created at the start of each ExecuteProcessor run, then disposed and set to null in its
        /// finally block, so null means no job is running.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        private bool isSpinnerGridVisible;
        private string jsonConfiguration;
        private string jsonConfigurationLineNumbers;
        /// <summary>
        /// Null until the first processor run, then replaced by a new logger for each run and kept
        /// afterwards, so the import command and CreateConfigurationImporter log into the previous
        /// run's log, or nowhere before any run.
        /// </summary>
        private Logger logger;
        private int progressPercentage;
        /// <summary>
        /// Read on the worker thread by ProcessorProgressChangedEventHandler to decide whether
        /// progress messages are logged at all.
        /// </summary>
        private bool writeLog;
        #endregion

        #region Commands

        public BasicCommand CancelProcessCommand { get; private set; }
        public AsyncCommand CreateParameterExportCommand { get; private set; }
        public AsyncCommand CreateStandardMappingCommand { get; private set; }
        public AsyncCommand ExportParametersToJsonCommand { get; private set; }
        public BasicCommand ExportJsonToFileCommand { get; private set; }
        public BasicCommand ImportJsonFromFileCommand { get; private set; }
        public AsyncCommand ImportParametersFromJsonCommand { get; private set; }
        #endregion

        #region Public properties

        /// <summary>
        /// Always false, so error boxes list only the message chain and never the full exception
        /// text with stack traces.
        /// </summary>
        public bool IsDebugModeActive => false;

        public bool IsSpinnerGridVisible
        {
            get { return isSpinnerGridVisible; }
            set
            {
                isSpinnerGridVisible = value;
                OnPropertyChanged(nameof(IsSpinnerGridVisible));
            }
        }

        public string JsonConfiguration
        {
            get { return jsonConfiguration; }
            set
            {
                jsonConfiguration = value;
                OnPropertyChanged(nameof(JsonConfiguration));
                // Builds the gutter text with one number per line, e.g. "a", "b", "c" joined by
                // Environment.NewLine gives "1", "2", "3" joined the same way; null or empty text
                // still shows "1", and a trailing newline adds one more number for the empty last
                // line.
                string lineNumbers = "1";
                if (!String.IsNullOrEmpty(jsonConfiguration))
                {
                    string[] lines = jsonConfiguration.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        lines[i] = (i + 1).ToString();
                    }
                    lineNumbers = String.Join(Environment.NewLine, lines);
                }

                // Assigned through the property rather than the field so the line number binding
                // is notified too.
                JsonConfigurationLineNumbers = lineNumbers;
            }
        }

        public string JsonConfigurationLineNumbers
        {
            get { return jsonConfigurationLineNumbers; }
            set
            {
                jsonConfigurationLineNumbers = value;
                OnPropertyChanged(nameof(JsonConfigurationLineNumbers));
            }
        }

        public int ProgressPercentage
        {
            get { return progressPercentage; }
            set
            {
                progressPercentage = value;
                OnPropertyChanged(nameof(ProgressPercentage));
            }
        }

        public bool WriteLog
        {
            get { return writeLog; }
            set
            {
                writeLog = value;
                OnPropertyChanged(nameof(WriteLog));
            }
        }
        /// <summary>
        /// Set only by SetUsedFileFormat; while it is null, CreateConfigurationImporter builds the
        /// 8861 importer.
        /// </summary>
        public String UsedFileFormat { get; private set; }

        #endregion
        #region Constructors

        public MainViewModel()
        {
            InitializeCommands();

            // Sets the field directly, so no change notification is raised and
            // JsonConfigurationLineNumbers stays null until the first assignment through the
            // property.
            jsonConfiguration = "";
        }

        #endregion Constructors

        #region Methods

        private void CancelProcess()
        {
            // Does nothing when no job is active or cancellation was already requested; the
            // processor must observe the token itself for cancellation to stop it.
            if (cancellationTokenSource == null || cancellationTokenSource.IsCancellationRequested)
            {
                return;
            }
            cancellationTokenSource.Cancel();
        }

        private Processor CreateConfigurationExporter(CancellationToken cancellationToken)
        {
            // The exporter writes into an in-memory stream, which ReadJsonConfiguration later
            // rewinds and reads into JsonConfiguration.
            return new VelriBex.Ixmebex.ModbusConfigTool716.Processors.ModbusGateway8861.ConfigurationExporter(new DeviceService(DataStore.Device), new MemoryStream(), cancellationToken);
        }

        private Processor CreateConfigurationImporter(CancellationToken cancellationToken)
        {
            logger?.InfoFormat("Importformat is {0}", UsedFileFormat);
            // Only an exact match with the 886 extension selects the 886 importer; any other
            // value, null included, selects 8861. Both importers get a new UTF-8 copy of the
            // current editor text.
            if (UsedFileFormat == Core.Common.FileFormatExtension886)
                return new VelriBex.Ixmebex.ModbusConfigTool716.Processors.ModbusGateway886.ConfigurationImporter(new DeviceService(DataStore.Device), new MemoryStream(Encoding.UTF8.GetBytes(JsonConfiguration)), cancellationToken);
            else
                return new VelriBex.Ixmebex.ModbusConfigTool716.Processors.ModbusGateway8861.ConfigurationImporter(new DeviceService(DataStore.Device), new MemoryStream(Encoding.UTF8.GetBytes(JsonConfiguration)), cancellationToken);
        }

        private Processor CreateParameterExporter(CancellationToken cancellationToken)
        {
            ParameterExporter exporter = null;
            var saveFileDialog = new SaveFileDialog
            {
                Filter = "CSV|*.csv",
                DefaultExt = ".csv",
                AddExtension = true,
                CheckPathExists = true,
            };
            // ShowDialog returns a nullable bool, so a closed or cancelled dialog returns null
            // here, and ExecuteProcessor then stops before showing the spinner.
            if (saveFileDialog.ShowDialog(DataStore.EtsOwnerWindow) == true)
            {
                var currentOffsetSettings = VelriBex.Ixmebex.ModbusConfigTool716.Processors.ModbusGateway8861.Common.OffsetSettings;
                // Offset settings default to the 8861 ones and switch to the 886 ones only when
                // the application program name matches this exact string.
                if (DataStore.Device.Hardware2Program.ApplicationProgram.Name == "KNX Modbus RTU Gateway 886")
                    currentOffsetSettings = VelriBex.Ixmebex.ModbusConfigTool716.Processors.ModbusGateway886.Common.OffsetSettings;
                // The file stream is handed to the exporter; ExecuteProcessor disposes the
                // processor when the run ends.
                exporter = new ParameterExporter(
                    new DeviceService(DataStore.Device),
                    new FileStream(saveFileDialog.FileName, FileMode.Create, FileAccess.Write, FileShare.Read),
                    currentOffsetSettings,
                    cancellationToken);
            }
            return exporter;
        }

        /// <summary>
        /// Same flow as CreateParameterExporter but for an XML file; returns null when the dialog
        /// is cancelled.
        /// </summary>
        private Processor CreateStandardMappingExporter(CancellationToken cancellationToken)
        {
            StandardMappingExporter exporter = null;
            var saveFileDialog = new SaveFileDialog
            {
                Filter = "XML|*.xml",
                DefaultExt = ".xml",
                AddExtension = true,
                CheckPathExists = true,
            };
            if (saveFileDialog.ShowDialog(DataStore.EtsOwnerWindow) == true)
            {
                var currentOffsetSettings = VelriBex.Ixmebex.ModbusConfigTool716.Processors.ModbusGateway8861.Common.OffsetSettings;
                if (DataStore.Device.Hardware2Program.ApplicationProgram.Name == "KNX Modbus RTU Gateway 886")
                    currentOffsetSettings = VelriBex.Ixmebex.ModbusConfigTool716.Processors.ModbusGateway886.Common.OffsetSettings;

                exporter = new StandardMappingExporter(
                    new DeviceService(DataStore.Device),
                    new FileStream(saveFileDialog.FileName, FileMode.Create, FileAccess.Write, FileShare.Read),
                    currentOffsetSettings,
                    cancellationToken);
            }
            return exporter;
        }

        /// <summary>
        /// Steps run in this order: new token source, factory, progress reset, spinner, new logger,
        /// event subscription, background Execute, then the optional completion callback.
        /// Cancellation only logs a warning, other exceptions show an error box, and the finally
        /// block always hides the spinner and frees the processor and token source.
        /// </summary>
        private async Task ExecuteProcessor(
            Func<CancellationToken, Processor> createProcessorMethod,
            Action<Processor> executionCompletedMethod = null)
        {
            Processor processor = null;

            try
            {
                cancellationTokenSource = new CancellationTokenSource();
                // The factory runs on the calling thread before any background work, which lets it
                // show file dialogs and message boxes.
                processor = createProcessorMethod.Invoke(cancellationTokenSource.Token);
                if (processor == null)
                {
                    return;
                }

                ProgressPercentage = 0;
                IsSpinnerGridVisible = true;

                // The log name joins the processor's full type name and the current local time in
                // its default string form.
                logger = new Logger(String.Format("{0}_{1}", processor.GetType().FullName, DateTime.Now));
                logger.Info("Execute processor");
                // Subscribed before Execute so every progress event reaches the handler; the
                // events arrive on the worker thread.
                processor.ProgressChanged += ProcessorProgressChangedEventHandler;

                // The token passed to Task.Run only keeps the task from starting if it is already
                // cancelled; once running, stopping depends on the processor checking its token.
                await Task.Run(() => processor.Execute(), cancellationTokenSource.Token);

                // Reached only when Execute finished without throwing.
                executionCompletedMethod?.Invoke(processor);
            }
            catch (OperationCanceledException)
            {
                logger?.Warn(InternalLogMessages.ExecutionCancelled);
            }
            catch (Exception ex)
            {
                logger?.Error(InternalLogMessages.ProcessingError, ex);

                // E.g. an ExecuteException with one inner exception gives the generic error text,
                // a line with the failing item's path, then the details heading followed by "-
                // outer message" and "- inner message", outermost first.
                string errorMessage = Strings.ProcessingError + Environment.NewLine;
                if (ex is ExecuteException executeException)
                {
                    errorMessage += Environment.NewLine + String.Format(Strings.PathOfCausingItem, executeException.ItemPath) + Environment.NewLine;
                }

                string errorDetails = "";
                if (IsDebugModeActive)
                {
                    errorDetails = Environment.NewLine + ex.ToString();
                }
                else
                {
                    // Walks the InnerException chain so nested causes appear one per line.
                    for (var ie = ex; ie != null; ie = ie.InnerException)
                    {
                        errorDetails += Environment.NewLine + "- " + ie.Message;
                    }
                }

                errorMessage += Environment.NewLine + Strings.ErrorDetails + errorDetails;

                MessagePresenter.Error(errorMessage);
            }
            finally
            {
                // We use the EtsOwnerWindow to invoke on the current UI thread.
                DataStore.EtsOwnerWindow.Dispatcher.Invoke(() => IsSpinnerGridVisible = false);

                // Null when the factory returned null or threw; the handler is removed before
                // Dispose so no late event reaches this view model.
                if (processor != null)
                {
                    processor.ProgressChanged -= ProcessorProgressChangedEventHandler;
                    processor.Dispose();
                }

                // Resetting to null lets CancelProcess treat the job as finished.
                if (cancellationTokenSource != null)
                {
                    cancellationTokenSource.Dispose();
                    cancellationTokenSource = null;
                }
            }
        }

        /// <summary>
        /// Writes the editor text as UTF-8; Encoding.UTF8 makes File.WriteAllText prepend a byte
        /// order mark, and write errors are not caught here.
        /// </summary>
        private void ExportJsonToFile()
        {
            var saveFileDialog = new SaveFileDialog
            {
                Filter = Strings.FileFilter,
                DefaultExt = Core.Common.FileFormatExtensionVx20MV, 
                AddExtension = true,
                CheckPathExists = true,
            };

            if (saveFileDialog.ShowDialog(DataStore.EtsOwnerWindow) == true)
            {
                File.WriteAllText(saveFileDialog.FileName, jsonConfiguration, Encoding.UTF8);
                MessagePresenter.Info(Strings.FileSaved);
            }
        }

        private void ImportJsonFromFile()
        {
            var openFileDialog = new OpenFileDialog
            {
                CheckFileExists = true,
                CheckPathExists = true,
                DefaultExt = Core.Common.FileFormatExtensionVx20MV,
                Multiselect = false,
                Filter = Strings.FileFilter,
            };

            if (openFileDialog.ShowDialog(DataStore.EtsOwnerWindow) == true)
            {
                try
                {
                    JsonConfiguration = File.ReadAllText(openFileDialog.FileName, Encoding.UTF8);
                    // Must follow the assignment above, because for .json files SetUsedFileFormat
                    // parses the text that was just read.
                    SetUsedFileFormat(openFileDialog.FileName);
                }
                catch (Exception ex)
                {
                    // A file that can't be read, or an empty or malformed .json file, shows the error
                    // instead of escaping the command; text already read stays in the editor.
                    MessagePresenter.Error(ex.Message);
                }
            }
        }

        /// <summary>
        /// Known extensions are checked in order; the 8861 and VX20MV extensions both map to the
        /// 8861 format. A .json file is classified by its content, and a name that matches none of
        /// these leaves the previous UsedFileFormat in place.
        /// </summary>
        public void SetUsedFileFormat(string fileName)
        {
            if (fileName.EndsWith(Core.Common.FileFormatExtension8861))
                UsedFileFormat = Core.Common.FileFormatExtension8861;
            else if (fileName.EndsWith(Core.Common.FileFormatExtensionVx20MV))
                UsedFileFormat = Core.Common.FileFormatExtension8861;
            else if (fileName.EndsWith(Core.Common.FileFormatExtension886))
                UsedFileFormat = Core.Common.FileFormatExtension886;
            else if (fileName.EndsWith(".json"))
            {
                if (jsonConfiguration == null || jsonConfiguration == string.Empty)
                {
                    // Thrown for an empty file; ImportJsonFromFile catches it and shows the
                    // message.
                    throw new ArgumentException("Json configuration is not set");
                }
                using (var reader = new JsonTextReader(new StringReader(jsonConfiguration)))
                {
                    // Throws when the text is not a JSON object, which ImportJsonFromFile also
                    // reports in an error box.
                    var obj = JObject.Load(reader);
                    // The 886 format applies only without a "header" property and with
                    // general_settings.heartbeat missing or null, e.g.
                    // {"general_settings":{"heartbeat":null}} gives 886, while {"header":{}} or a
                    // heartbeat of 5 gives 8861; a general_settings that is not an object also
                    // counts as 886.
                    if (obj.Property("header") == null)
                        if (((obj.GetValue("general_settings") as JObject)?.Property("heartbeat")) == null || (((obj.GetValue("general_settings") as JObject)?.Property("heartbeat")).Value.Type == JTokenType.Null))
                        {
                            UsedFileFormat = Core.Common.FileFormatExtension886;
                            return;
                        }

                    UsedFileFormat = Core.Common.FileFormatExtension8861;
                }

            }
        }

        private void InitializeCommands()
        {
            CancelProcessCommand = new BasicCommand(() =>
            {
                CancelProcess();
            });

            CreateParameterExportCommand = new AsyncCommand(() => ExecuteProcessor(
                CreateParameterExporter, 
                processor => MessagePresenter.Info(Strings.ParameterExportCompleted)));

            CreateStandardMappingCommand = new AsyncCommand(() => ExecuteProcessor(
                CreateStandardMappingExporter,
                processor => MessagePresenter.Info(Strings.StandardMappingCompleted)));

            // Exports into memory, and ReadJsonConfiguration then puts the result into the editor.
            ExportParametersToJsonCommand = new AsyncCommand(() => ExecuteProcessor(CreateConfigurationExporter, ReadJsonConfiguration));

            ExportJsonToFileCommand = new BasicCommand(() =>
            {
                ExportJsonToFile();
            });

            ImportJsonFromFileCommand = new BasicCommand(() =>
            {
                ImportJsonFromFile();
            });

            // The prompt runs before ExecuteProcessor: Yes restores default parameter values
            // before importing, No imports over the current values, and Cancel returns a completed
            // task without running anything.
            ImportParametersFromJsonCommand = new AsyncCommand(() =>
            {
                logger?.Info("Start import process");

                var deviceService = new DeviceService(DataStore.Device);
                bool restoreParameterDefaultValues = false;
                // The question is asked only when the device has changed parameters; otherwise
                // defaults are not restored.
                if (deviceService.HasChangedParameters)
                {
                    var result = MessagePresenter.Show(Strings.SetParametersToDefaultBeforeImport, Strings.WarningCaption, MessageBoxImage.Warning, MessageBoxButton.YesNoCancel);
                    if (result == MessageBoxResult.Yes)
                    {
                        restoreParameterDefaultValues = true;
                    }
                    else if (result == MessageBoxResult.Cancel)
                    {
                        return Task.CompletedTask;
                    }
                }

                return ExecuteProcessor(cancellationToken =>
                {
                    // A configuration processor object cannot be reused, so we need to create a new instance to execute it again.
                    var importer = (VelriBex.Ixmebex.ModbusConfigTool716.Processors.ConfigurationImporter)CreateConfigurationImporter(cancellationToken);
                    // The choice captured above is applied to each new importer before it runs.
                    importer.RestoreParameterDefaultValues = restoreParameterDefaultValues;
                    return importer;
                },
                processor => MessagePresenter.Info(Strings.ImportCompleted));
            });
        }

        /// <summary>
        /// Runs on the worker thread. Warning maps to Warn, Default to Info, and every other level
        /// to Debug.
        /// </summary>
        private void ProcessorProgressChangedEventHandler(object sender, ProgressChangedEventArgs e)
        {
            if (writeLog)
            {
                if (e.InformationLevel == InformationLevel.Warning)
                {
                    logger?.Warn(e.Message);
                }
                else if (e.InformationLevel == InformationLevel.Default)
                {
                    logger?.Info(e.Message);
                }
                else
                {
                    logger?.Debug(e.Message);
                }
            }

            // The UI update is made only when the value changes, and Dispatcher.Invoke makes the
            // worker wait until the UI thread has applied it.
            if (e.ProgressPercentage != this.ProgressPercentage)
            {
                DataStore.EtsOwnerWindow.Dispatcher.Invoke(() => this.ProgressPercentage = e.ProgressPercentage);
            }
        }

        private void ReadJsonConfiguration(Processor processor)
        {
            // The exporter leaves the stream position at its end, so it is rewound before reading.
            processor.Stream.Seek(0, SeekOrigin.Begin);
            // Disposing the StreamReader closes the processor's stream as well; the processor is
            // disposed later in ExecuteProcessor.
            using (var streamReader = new StreamReader(processor.Stream, Encoding.UTF8))
            {
                JsonConfiguration = streamReader.ReadToEnd();
            }
        }
        #endregion Methods

        #region InternalLogMessages

        /// <summary>
        /// Fixed log texts that are not localized, unlike the user-facing messages taken from
        /// Strings.
        /// </summary>
        private static class InternalLogMessages
        {
            #region Public fields

            public const string ExecutionCancelled = "Execution has been cancelled.";
            public const string ProcessingError = "An error occured while executing the process:";

            #endregion Public fields
        }

        #endregion InternalLogMessages
    }
}
