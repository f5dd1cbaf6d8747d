/*
 * Shows one computer as a row with its name and an icon saying whether its installed games match
 * this launcher's versions, need an update, or are being downloaded. The main constructor
 * subscribes to the computer's version-change and launcher-update notifications. Download
 * notifications edit a set of in-progress games, and both kinds of notification end in
 * UpdateClientState, which recomputes the icon on the UI thread. The set and the icon are changed
 * only inside the shared write lock. The second constructor builds a plain label row that tracks
 * nothing.
 */
#region

using System.Collections.Generic;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using ZalvaNor.Belvora.Session;
using static ZalvaNor.LauncherCore.Logic.Game;
using ZalvaNor.Util;
using ZalvaNor.YggBifrost.Networking;
using LauncherApp;
using LauncherApp.Logic;

#endregion

namespace MasterLauncher.Views.MainViewControls.DownloadPageViews;

/// <summary>
///     Interaction logic for DownloadPageClientEntry.xaml
/// </summary>
public partial class DownloadPageClientEntry : UserControl
{
    private const int FONT_SIZE_SELECTED = 20;
    private const int FONT_SIZE_NOT_SELECTED = 12;

    public Computer Pc;
    public ContentControl Container;
    private readonly ImageBrush _entrySelectedBrush;
    /// <summary>
    /// Games the computer has reported as downloading but not yet finished. Entries leave on a
    /// finished notification, or when UpdateClientState finds the game up to date.
    /// </summary>
    private readonly HashSet<GameType> _downloadingGames = new();
    private readonly ImageSource _clientUpToDateSource;
    private readonly ImageSource _clientNeedsUpdateSource;
    private readonly ImageSource _clientUpdatingSource;
    /// <summary>
    /// HandleDownloadUpdate calls UpdateClientState only after its own locked block ends, so the
    /// two never take this lock nested.
    /// </summary>
    private readonly SmartReadWriteLock _guiLock = new(LockRecursionPolicy.NoRecursion);

    public DownloadPageClientEntry(
            Computer pc, ContentControl container, ImageBrush entrySelectedBrush,
            ImageSource clientUpToDateSource, ImageSource clientNeedsUpdateSource, ImageSource clientUpdatingSource)
    {
        Pc = pc;
        Container = container;
        _entrySelectedBrush = entrySelectedBrush;
        _clientUpToDateSource = clientUpToDateSource;
        _clientNeedsUpdateSource = clientNeedsUpdateSource;
        _clientUpdatingSource = clientUpdatingSource;
        InitializeComponent();

        ClientNameTextBlock.Text = pc.ComputerName;

        pc.GameVersionUpdateAction.Listener.RegisterMasterListener(UpdateClientState);
        // This listener receives the game and a flag that is true once that game's download has
        // finished.
        pc.UpdateClientLauncherAction.Listener.RegisterMasterListener(HandleDownloadUpdate);
        // Sets the icon and the unselected look before any notification arrives.
        UpdateClientState();
        Deselect();
    }

    /// <summary>
    /// Adds the game when a download starts and removes it when one finishes. A repeated start or
    /// finish for the same game leaves the set unchanged.
    /// </summary>
    private void HandleDownloadUpdate(GameType downloadingGame, bool downloadFinished)
    {
        _guiLock.ExecuteWithWriteLock(
                () =>
                {
                    if( downloadFinished )
                    {
                        if( _downloadingGames.Contains(downloadingGame) )
                        {
                            _downloadingGames.Remove(downloadingGame);
                        }
                    }
                    else
                    {
                        if( !_downloadingGames.Contains(downloadingGame) )
                        {
                            _downloadingGames.Add(downloadingGame);
                        }
                    }
                }
        );

        // Runs outside the locked block because UpdateClientState takes the same lock itself.
        UpdateClientState();
    }

    /// <summary>
    /// Label-only row: Pc, Container and the icon sources stay null and no listeners are
    /// registered, so this row never refreshes its icon.
    /// </summary>
    public DownloadPageClientEntry(
        string gameMasterText,
        ImageBrush entrySelectedBrush)
    {
        _entrySelectedBrush = entrySelectedBrush;
        InitializeComponent();

        ClientNameTextBlock.Text = gameMasterText;
    }

    public void Deselect()
    {
        ClientRowGrid.Background = Brushes.Transparent;
        ClientNameTextBlock.FontSize = FONT_SIZE_NOT_SELECTED;
        ClientNameTextBlock.Foreground = Brushes.Gray;
    }

    public void Select()
    {
        ClientRowGrid.Background = _entrySelectedBrush;
        ClientNameTextBlock.FontSize = FONT_SIZE_SELECTED;
        ClientNameTextBlock.Foreground = Brushes.White;
    }

    /// <summary>
    /// Runs on the icon's dispatcher so that notifications from other threads can touch the
    /// control. Priority is updating, then needs update, then up to date. For example, an installed
    /// game in WrongVersion that is also in the set shows the updating icon.
    /// </summary>
    public void UpdateClientState()
    {
        ClientStateIcon.Dispatcher.Invoke(
                () =>
                {
                    _guiLock.ExecuteWithWriteLock(
                            () =>
                            {
                                GameHandler gHandler = MasterLauncherApp.GameHandler;
                                List<VersionInformation> gameData = gHandler.GameData;
                                var hasUpdates = false;
                                var isClientUpdating = false;

                                // A wrong client version alone marks the row as needing an update,
                                // and the games are not checked.
                                if( !Pc.HasWrongClientVersion() )
                                {
                                    foreach( VersionInformation game in gameData )
                                    {
                                        GameType gameType = game.Game;
                                        GameStates currentGameStatus = gHandler.GetGameStatus(gameType);

                                        // Games that are not installed or not owned here are
                                        // skipped, so they never affect the icon.
                                        if( currentGameStatus != GameStates.NotInstalled &&
                                            currentGameStatus != GameStates.NotOwned )
                                        {
                                            GameStates relState = gHandler.GetRelativeVersionState(gameType, Pc);

                                            if( relState is GameStates.WrongVersion )
                                            {
                                                hasUpdates = true;
                                            }

                                            if( _downloadingGames.Contains(gameType) )
                                            {
                                                // A downloading game whose version now matches is
                                                // pruned here and does not count as updating.
                                                if( relState is GameStates.UpToDate )
                                                {
                                                    _downloadingGames.Remove(gameType);
                                                }
                                                else
                                                {
                                                    isClientUpdating = true;
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    hasUpdates = true;
                                }

                                // A launcher download counts as updating even when the client
                                // version is wrong.
                                if( _downloadingGames.Contains(GameType.ClientLauncher) )
                                {
                                    isClientUpdating = true;
                                }

                                if( isClientUpdating )
                                {
                                    ClientStateIcon.Source = _clientUpdatingSource;
                                }
                                else if( !hasUpdates )
                                {
                                    ClientStateIcon.Source = _clientUpToDateSource;
                                }
                                else
                                {
                                    ClientStateIcon.Source = _clientNeedsUpdateSource;
                                }
                            }
                    );
                }
        );
    }
}
