/*
 * Models one installable package for a WPF view: bindable properties, four relay commands and the
 * install pipeline. Installing waits for a free slot in a counter shared by every instance, then
 * downloads the archive over HTTP or FTP and checks and extracts it with 7-Zip into the install
 * directory. It then runs an optional custom script, records version and directory in the registry
 * under the package name, and always deletes the downloaded archive. Progress and speed go to the
 * UI thread through Helper.RunOnUiThread. The abort command cancels a token that the waiting,
 * download and extraction steps all watch, and CheckInstallState and uninstall read the same
 * registry values back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ClientSettings;
using Common.Toasts;
using GalaSoft.MvvmLight.CommandWpf;
using Helper;
using SevenZip;

namespace Common.Models
{
	public class Software : ModelBase
	{
		public string BackgroundSource
		{
			get
			{
				if ( string.IsNullOrEmpty( Source ) )
				{
					return null;
				}
				// Every "software/" in Source is rewritten, then the file name after the last
				// slash is swapped: "software/game/game.7z" becomes "software/image/game/bg.jpg".
				// LogoSource and CoverSource derive their paths the same way.
				string url = Source.Replace( "software/", "software/image/" );
				int index = url.LastIndexOf( "/", StringComparison.Ordinal );
				return url.Substring( 0, index + 1 ) + "bg.jpg";
			}
		}

		public string LogoSource
		{
			get
			{
				if ( string.IsNullOrEmpty( Source ) )
				{
					return null;
				}
				string url = Source.Replace( "software/", "software/image/" );
				int index = url.LastIndexOf( "/", StringComparison.Ordinal );
				return url.Substring( 0, index + 1 ) + "logo.png";
			}
		}

		public string CoverSource
		{
			get
			{
				if ( string.IsNullOrEmpty( Source ) )
				{
					return null;
				}
				string url = Source.Replace( "software/", "software/image/" );
				int index = url.LastIndexOf( "/", StringComparison.Ordinal );
				return url.Substring( 0, index + 1 ) + "cover.jpg";
			}
		}

		public string DescriptionSource
		{
			get
			{
				if ( string.IsNullOrEmpty( Source ) )
				{
					return null;
				}
				// Same derivation as the image paths, but into a description folder and ending in
				// description.txt.
				string url = Source.Replace( "software/", "software/description/" );
				int index = url.LastIndexOf( "/", StringComparison.Ordinal );
				return url.Substring( 0, index + 1 ) + "description.txt";
			}
		}

		private BitmapImage _Background;
		private BitmapImage _Logo;

		/// <summary>
		/// Registry value names written after a successful install and read back by
		/// CheckInstallState and by uninstall.
		/// </summary>
		public const string RegVersion = "Version";
		public const string RegDirectory = "Directory";
		/// <summary>
		/// Replaced on each install and cancelled by the abort command. It stays null until the
		/// first install starts, so abort does nothing before that.
		/// </summary>
		private CancellationTokenSource _CancellationTokenSource;

		/// <summary>
		/// Number of installs currently holding a download slot, shared by all Software instances.
		/// The install worker raises a change notification for it when a slot is taken and when one
		/// is released.
		/// </summary>
		public static int InstallCount
		{
			get { return _InstallCount; }
		}

		#region Properties

		/// <summary>
		/// Serialises the check-and-take of a slot so two installs cannot both see the last free
		/// slot.
		/// </summary>
		private static readonly object InstallCountLock = new object();

		private static int _InstallCount = 0;

		private string _Name;

		public string Name
		{
			get
			{
				return _Name;
			}

			set
			{
				_Name = value;
				// Setting the name also looks the package up in the registry, so a package already
				// installed switches to Installed with its recorded version.
				CheckInstallState();
				OnPropertyChanged( nameof( Name ) );
			}
		}

		private string _Version;

		public string Version
		{
			get
			{
				return _Version;
			}
			set
			{
				_Version = value;
				OnPropertyChanged( nameof( Version ) );
			}
		}

		private string _InstalledVersion;

		public string InstalledVersion
		{
			get
			{
				return _InstalledVersion;
			}
			set
			{
				_InstalledVersion = value;
				OnPropertyChanged( nameof( InstalledVersion ) );
			}
		}

		private string _InstalledDirectory;

		public string InstalledDirectory
		{
			get
			{
				return _InstalledDirectory;
			}
			set
			{
				_InstalledDirectory = value;
				OnPropertyChanged( nameof( InstalledDirectory ) );
			}
		}

		private string _Source;

		public string Source
		{
			get
			{
				return _Source;
			}
			set
			{
				_Source = value;
				// The image paths are computed from Source, so their bindings are notified here as
				// well.
				OnPropertyChanged( nameof( Source ) );
				OnPropertyChanged( nameof( LogoSource ) );
				OnPropertyChanged( nameof( BackgroundSource ) );
				OnPropertyChanged( nameof( CoverSource ) );
			}
		}

		private SoftwareState _State;

		public SoftwareState State
		{
			get
			{
				return _State;
			}
			set
			{
				_State = value;
				OnPropertyChanged( nameof( State ) );
			}
		}


		private int _Progress;

		public int Progress
		{
			get
			{
				return _Progress;
			}
			set
			{
				_Progress = value;
				OnPropertyChanged( nameof( Progress ) );
			}
		}

		private long _Speed;
		/// <summary>
		/// Byte count and time of the last speed sample, kept between DownloadProgressChanged
		/// events by CalculateSpeed.
		/// </summary>
		private long _LastBytes;

		private DateTime _LastUpdate = DateTime.UtcNow;

		public long Speed
		{
			get
			{
				return _Speed;
			}
			set
			{
				_Speed = value;
				OnPropertyChanged( nameof( Speed ) );
			}
		}

		private string _CurrentFileExtracting;

		public string CurrentFileExtracting
		{
			get
			{
				return _CurrentFileExtracting;
			}
			set
			{
				_CurrentFileExtracting = value;
				OnPropertyChanged( nameof( CurrentFileExtracting ) );
			}
		}

		public bool UpdateAvailable
		{
			get
			{
				// Only an installed package with a recorded version can have an update.
				if ( State == SoftwareState.Installed
				     && !string.IsNullOrEmpty( InstalledVersion ) )
				{
					try
					{
						// System.Version compares field by field as numbers, so "1.10" counts as
						// newer than "1.2". Unparsable text is logged and the property then
						// returns false.
						var version = System.Version.Parse( Version );
						var installedVersion = System.Version.Parse( InstalledVersion );
						if ( version > installedVersion )
						{
							return true;
						}
					}
					catch ( Exception e )
					{
						Console.WriteLine( e );
					}
				}

				return false;
			}
		}

		public string InstallText
		{
			get
			{
				if ( UpdateAvailable )
				{
					return "Update";
				}

				return "Installieren";
			}
		}

		private long _CompressedSize;

		public long CompressedSize
		{
			get
			{
				return _CompressedSize;
			}
			set
			{
				_CompressedSize = value;
				OnPropertyChanged( nameof( CompressedSize ) );
			}
		}

		private long _UnCompressedSize;

		public long UnCompressedSize
		{
			get
			{
				return _UnCompressedSize;
			}
			set
			{
				_UnCompressedSize = value;
				OnPropertyChanged( nameof( UnCompressedSize ) );
			}
		}

		private ICommand _InstallCommand;

		public ICommand InstallCommand
		{
			get
			{
				// Commands are created on first access and then reused. Their CanExecute methods
				// depend on State, installed directory and settings.
				return _InstallCommand ?? ( _InstallCommand = new RelayCommand<object>( ExecuteInstallCommand,
					       CanExecuteInstallCommand ) );
			}
		}

		private ICommand _UnInstallCommand;

		public ICommand UnInstallCommand
		{
			get
			{
				return _UnInstallCommand ?? ( _UnInstallCommand = new RelayCommand<object>( ExecuteUnInstallCommand,
					       CanExecuteUnInstallCommand ) );
			}
		}

		private ICommand _AbortCommand;

		public ICommand AbortCommand
		{
			get
			{
				return _AbortCommand ?? ( _AbortCommand = new RelayCommand<object>( ExecuteAbortCommand,
					       CanExecuteAbortCommand ) );
			}
		}

		private ICommand _StartCommand;

		public ICommand StartCommand
		{
			get
			{
				return _StartCommand ?? ( _StartCommand = new RelayCommand<object>( ExecuteStartCommand,
					       CanExecuteStartCommand ) );
			}
		}

		#endregion

		/// <summary>
		/// async void, so all failures must be caught inside. The outer catch only logs, and the
		/// heavy work runs on a pool thread through Task.Run.
		/// </summary>
		public async void ExecuteInstallCommand( object param )
		{
			if ( Source == null )
			{
				Console.WriteLine( "No Source is set." );
				return;
			}

			try
			{
				Console.WriteLine( "Install" );
				// Pending lets the abort command act while the install is still waiting for a
				// slot.
				State = SoftwareState.Pending;
				_CancellationTokenSource = new CancellationTokenSource();
				var cancellationToken = _CancellationTokenSource.Token;

				InstallResult result = await Task.Run( async () =>
				{
					bool waiting = true;
					// Polls every 400 ms until the number of running installs falls below
					// NumOfParallelDownloads. The sleep runs even after a slot is taken, and a
					// cancellation seen then gives the slot back.
					while ( waiting )
					{
						lock ( InstallCountLock )
						{
							waiting = _InstallCount >= Settings.Instance.SoftwareSettingsViewModel.NumOfParallelDownloads;
							if ( !waiting )
							{
								Interlocked.Increment( ref _InstallCount );
							}
						}

						Thread.Sleep( 400 );
						if ( cancellationToken.IsCancellationRequested )
						{
							if ( !waiting )
							{
								Interlocked.Decrement( ref _InstallCount );
							}

							return InstallResult.Cancelled;
						}
					}

					// From here the slot is held. Each early return below decrements the counter
					// itself, and on success the decrement happens in the Ok case after the await.
					Helper.Helper.RunOnUiThread( this, NotifyInstallCountChanged,
						DispatcherPriority.ApplicationIdle );

					string file = string.Empty;
					try
					{
						State = SoftwareState.Downloading;
						string directory = InstalledDirectory;
						// Without a recorded directory the package goes into a folder named after
						// it inside the configured install directory.
						if ( string.IsNullOrEmpty( directory ) )
						{
							directory = Path.Combine( Settings.Instance.SoftwareSettingsViewModel.SoftwareInstallDirectory, Name );
						}

						// The local archive keeps the file name from the end of Source and is
						// deleted in the finally block whatever the outcome.
						file = Path.Combine( directory, Path.GetFileName( Source ) );
						if ( !Directory.Exists( directory ) )
						{
							Directory.CreateDirectory( directory );
						}

						if ( Source.Contains( "http://" ) )
						{
							try
							{
								using ( var wc = new WebClient() )
								{
									wc.DownloadProgressChanged += ( sender, args ) =>
									{
										// Cancellation is checked on each progress event, and
										// CancelAsync makes the pending download end with a
										// RequestCanceled WebException.
										if ( cancellationToken.IsCancellationRequested )
										{
											if ( wc != null )
											{
												wc.CancelAsync();
											}
										}

										long speed = CalculateSpeed( args.BytesReceived );
										ReportProgress( args.ProgressPercentage, speed );
									};
									if ( !Directory.Exists( directory ) )
									{
										Directory.CreateDirectory( directory );
									}

									if ( Source != null )
									{
										await wc.DownloadFileTaskAsync( Source, file );
									}
								}
							}
							catch ( WebException e )
							{
								// A cancelled request is turned into OperationCanceledException
								// for the cancel path. Other web errors are swallowed, and the
								// later file checks decide the result.
								if ( e.Status == WebExceptionStatus.RequestCanceled )
								{
									cancellationToken.ThrowIfCancellationRequested();
								}
							}
						}
						else if ( Source.Contains( "ftp://" ) )
						{
							try
							{
								var request = (FtpWebRequest) WebRequest.Create( Source );
								// A SIZE request fetches the total length first, and the FTP
								// progress handler below computes its own percentage from it.
								request.Method = "SIZE";
								var response = (FtpWebResponse) request.GetResponse();
								double totalBytes = response.ContentLength;

								Console.WriteLine( "Fetch Complete, ContentLength {0}", response.ContentLength );

								response.Close();

								using ( var wc = new WebClient() )
								{
									wc.DownloadProgressChanged += ( sender, args ) =>
									{
										if ( cancellationToken.IsCancellationRequested )
										{
											if ( wc != null )
											{
												wc.CancelAsync();
											}
										}

										long speed = CalculateSpeed( args.BytesReceived );
										// Example: 5,000,000 bytes received of 20,000,000 total
										// gives 5,000,000 / 20,000,000 * 100 = 25 percent.
										long percentage = (long) ( args.BytesReceived / totalBytes * 100 );
										ReportProgress( (int) percentage, speed );
									};
									if ( Source != null )
									{
										await wc.DownloadFileTaskAsync( Source, file );
									}
								}
							}
							catch ( WebException e )
							{
								if ( e.Status == WebExceptionStatus.RequestCanceled )
								{
									cancellationToken.ThrowIfCancellationRequested();
								}
							}
						}
						else
						{
							Console.WriteLine( "Protocol not supported" );
							Interlocked.Decrement( ref _InstallCount );
							return InstallResult.ErrorNotSupportedProtocoll;
						}

						// Covers a cancel that arrived while the download finished or after its
						// WebException was swallowed.
						cancellationToken.ThrowIfCancellationRequested();

						State = SoftwareState.CheckDownloadedFile;
						try
						{
							AutoResetEvent autoEvent = new AutoResetEvent( false );

							// Loads the 7z.dll from the x64 or x86 folder beside the executing
							// assembly, matching the process bitness.
							SevenZipBase.SetLibraryPath(
								Path.Combine( Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location ),
									Environment.Is64BitProcess ? "x64" : "x86", "7z.dll" ) );

							FileInfo fileInfo = new FileInfo( file );
							// An empty download is rejected before any archive check is run on it.
							if ( fileInfo.Length <= 0 )
							{
								Interlocked.Decrement( ref _InstallCount );
								return InstallResult.ErrorDownloadedFileHasZeroBytes;
							}

							// The extraction handlers copy the token into args.Cancel so an abort
							// stops extraction, and they push percentage and current file name to
							// the UI.
							SevenZipExtractor extractor = new SevenZipExtractor( file );
							extractor.Extracting += ( sender, args ) =>
							{
								args.Cancel = cancellationToken.IsCancellationRequested;
								Helper.Helper.RunOnUiThread( this, () =>
								{
									Progress = args.PercentDone;
								}, DispatcherPriority.ApplicationIdle );
							};

							extractor.FileExtractionStarted += ( sender, args ) =>
							{
								args.Cancel = cancellationToken.IsCancellationRequested;
								Helper.Helper.RunOnUiThread( this, () =>
								{
									CurrentFileExtracting = args.FileInfo.FileName;
								}, DispatcherPriority.ApplicationIdle );
							};
							extractor.ExtractionFinished += ( sender, args ) =>
							{
								// Releases the worker thread blocked on WaitOne below, because
								// BeginExtractArchive returns before extraction ends.
								autoEvent.Set();
								Helper.Helper.RunOnUiThread( this, () =>
								{
									CurrentFileExtracting = string.Empty;
								}, DispatcherPriority.ApplicationIdle );
							};

							// Check validates the archive, and only a passing archive is extracted
							// into the target directory.
							if ( extractor.Check() )
							{
								State = SoftwareState.Installing;
								extractor.BeginExtractArchive( directory );
							}
							else
							{
								State = SoftwareState.Error;
								Console.WriteLine( "Downloaded file is corrupted" );
								Interlocked.Decrement( ref _InstallCount );
								return InstallResult.ErrorDownloadFileCorrupted;
							}

							autoEvent.WaitOne();
							cancellationToken.ThrowIfCancellationRequested();
						}
						catch ( Exception e )
						{
							Console.WriteLine( e );
							Interlocked.Decrement( ref _InstallCount );
							return InstallResult.Error;
						}

						State = SoftwareState.Finalize;

						// An optional script whose name comes from settings, found inside the
						// extracted files, runs hidden, and the install waits for it to exit.
						string customScript = Path.Combine( directory,
							Settings.Instance.SoftwareSettingsViewModel.CustomInstallFile );
						if ( File.Exists( customScript ) )
						{
							Process process = new Process
							{
								StartInfo =
								{
									FileName = customScript,
									WorkingDirectory = directory,
									Arguments = "\"This will be shown in a popup.\"",
									WindowStyle = ProcessWindowStyle.Hidden
								}
							};
							process.Start();
							process.WaitForExit();
							process.Close();
						}

						// These registry values are what CheckInstallState and uninstall rely on
						// later.
						RegistryHelper regHelper = new RegistryHelper( Name );
						regHelper.Write( RegVersion, Version );
						regHelper.Write( RegDirectory, directory );
						return InstallResult.Ok;
					}
					catch ( OperationCanceledException )
					{
						// Resets progress and speed, releases the slot and notifies the counter
						// change.
						ReportProgress( 0, 0 );
						Interlocked.Decrement( ref _InstallCount );
						NotifyInstallCountChanged();
						return InstallResult.Cancelled;
					}
					catch ( Exception e )
					{
						Console.WriteLine( e );
						Interlocked.Decrement( ref _InstallCount );
						NotifyInstallCountChanged();
						return InstallResult.Error;
					}
					finally
					{
						// Runs on every exit from the worker, including early returns, so the
						// downloaded archive is always removed if it exists.
						State = SoftwareState.RemoveSetupFiles;
						try
						{
							if ( File.Exists( file ) )
							{
								File.Delete( file );
							}
						}
						catch ( Exception e )
						{
							Console.Write( e );
						}
					}
				}, cancellationToken );

				// Continues on the caller's context after the await. Ok releases the slot taken in
				// the worker and marks the package installed, while every other result sets Error
				// and shows a toast with the result name.
				switch ( result )
				{
					case InstallResult.Ok:
						InstalledVersion = Version;
						InstalledDirectory = string.IsNullOrEmpty( InstalledDirectory )
							? Path.Combine( Settings.Instance.SoftwareSettingsViewModel.SoftwareInstallDirectory, Name )
							: InstalledDirectory;
						State = SoftwareState.Installed;
						Interlocked.Decrement( ref _InstallCount );
						NotifyInstallCountChanged();
						Toaster.ShowToast( new ToastContent( "Resources\\check.png",
							$"{Name} erfolgreich Installiert", "" ) );
						break;

					default:
						State = SoftwareState.Error;
						Progress = 0;
						Toaster.ShowToast( new ToastContent( "Resources\\close.png",
							$"{Name} konnte nicht Installiert werden.", result.ToString() ) );
						break;
				}
			}
			catch ( Exception e )
			{
				Console.WriteLine( e );
			}
		}

		/// <summary>
		/// Progress is always applied. A negative speed, meaning CalculateSpeed had no new sample,
		/// keeps the last shown speed.
		/// </summary>
		private void ReportProgress( int progress, long speed )
		{
			Helper.Helper.RunOnUiThread( this, () =>
			{
				try
				{
					Progress = progress;
					if ( speed >= 0 )
					{
						Speed = speed;
					}
				}
				catch ( Exception exception )
				{
					Console.WriteLine( exception );
				}
			}, DispatcherPriority.ApplicationIdle );
		}

		/// <summary>
		/// The first sample only records a baseline and returns 0. Samples under 500 ms apart
		/// return -1. Otherwise the result is bytes per second: 2,000,000 more bytes over 1,000 ms
		/// gives 2,000 per ms, so 2,000,000.
		/// </summary>
		private long CalculateSpeed( long downloadedBytes )
		{
			if ( _LastBytes == 0 )
			{
				_LastUpdate = DateTime.UtcNow;
				_LastBytes = downloadedBytes;
				return 0;
			}

			var now = DateTime.UtcNow;
			TimeSpan time = now - _LastUpdate;
			if ( Math.Abs( time.TotalMilliseconds ) < 500 )
			{
				return -1;
			}

			double bytes = ( ( downloadedBytes - _LastBytes ) / time.TotalMilliseconds );
			_LastBytes = downloadedBytes;
			_LastUpdate = now;
			return (long) ( bytes * 1000 );
		}

		private bool CanExecuteInstallCommand( object o )
		{
			// Install is allowed from None, Error or when an update exists. The installed
			// directory or the configured install directory must exist, and Source must be set.
			if ( ( State == SoftwareState.None || State == SoftwareState.Error || UpdateAvailable )
			     && ( ( !string.IsNullOrEmpty( InstalledDirectory ) && Directory.Exists( InstalledDirectory ) )
			          || ( !string.IsNullOrEmpty(
				          Settings.Instance.SoftwareSettingsViewModel.SoftwareInstallDirectory )
			               && Directory.Exists(
				               Settings.Instance.SoftwareSettingsViewModel.SoftwareInstallDirectory ) ) ) )
			{
				return !string.IsNullOrEmpty( Source );
			}

			return false;
		}

		private void NotifyInstallCountChanged()
		{
			OnPropertyChanged( nameof( InstallCount ) );
		}

		/// <summary>
		/// Deletes the directory recorded in the registry, not the InstalledDirectory property. A
		/// failed delete is only logged, and the registry entry is removed anyway.
		/// </summary>
		public async void ExecuteUnInstallCommand( object param )
		{
			Console.WriteLine( "UnInstall" );
			State = SoftwareState.UnInstalling;

			await Task.Run( () =>
			{
				RegistryHelper regHelper = new RegistryHelper( Name );
				string directory = regHelper.Read( RegDirectory );
				try
				{
					DirectoryHelper.DeleteDirectory( directory, true );
				}
				catch ( Exception exception )
				{
					Console.WriteLine( exception );
				}

				regHelper.DeleteSoftware();
			} );

			// Runs after the background delete and resets the model so Install becomes available
			// again.
			InstalledVersion = string.Empty;
			InstalledDirectory = string.Empty;
			State = SoftwareState.None;
			Progress = 0;
		}

		private bool CanExecuteUnInstallCommand( object o )
		{
			return State == SoftwareState.Installed;
		}

		/// <summary>
		/// Cancels the current install token, which the slot wait, download handlers and extraction
		/// handlers all observe.
		/// </summary>
		public void ExecuteAbortCommand( object param )
		{
			Console.WriteLine( "Abort" );
			if ( _CancellationTokenSource != null )
			{
				_CancellationTokenSource.Cancel();
			}
		}

		private bool CanExecuteAbortCommand( object o )
		{
			return State == SoftwareState.Pending
			       || State == SoftwareState.Downloading
			       || State == SoftwareState.Installing;
		}

		public void ExecuteStartCommand( object param )
		{
			// Candidate launcher names are tried in the order Laucher.exe, Launcher.exe,
			// CustomLauncher.exe, and the first existing file is started. If none exists, nothing
			// happens.
			const string executable = "Laucher.exe";
			string path = Path.Combine( InstalledDirectory, executable );

			if ( !File.Exists( path ) )
			{
				path = Path.Combine( InstalledDirectory, "Launcher.exe" );
			}

			if ( !File.Exists( path ) )
			{
				path = Path.Combine( InstalledDirectory, "CustomLauncher.exe" );
			}

			if ( File.Exists( path ) )
			{
				Process process = new Process
				{
					StartInfo =
					{
						FileName = path,
						WorkingDirectory = InstalledDirectory,
						Arguments = "\"This will be shown in a popup.\"",
						WindowStyle = ProcessWindowStyle.Hidden
					}
				};
				process.Start();
				// Close releases the process handle without waiting for the launched program.
				process.Close();
			}
		}

		private bool CanExecuteStartCommand( object o )
		{
			return State == SoftwareState.Installed;
		}


		/// <summary>
		/// Returns the registry version and sets State to Installed when one is recorded. Otherwise
		/// it returns null and leaves the state unchanged.
		/// </summary>
		public string CheckInstallState()
		{
			RegistryHelper regHelper = new RegistryHelper( Name );
			string regVersion = regHelper.Read( RegVersion );

			if ( !string.IsNullOrEmpty( regVersion ) )
			{
				Version = regVersion;
				State = SoftwareState.Installed;
				return Version;
			}

			return null;
		}
	}
}
