namespace ZalvaNor.Belvora.Session
{
	/// <summary>
	/// Stored in a byte, so every value must stay within 0 to 255. Values are spaced in blocks of
	/// ten per game title so that demo variants sit next to their base game.
	/// </summary>
	public enum GameType : byte
	{
		/// <summary>
		/// Zero is the default of an uninitialised field, so it marks a game that was never set.
		/// </summary>
		Unknown = 0,
		/// Released game.
		Huxley1 = 1,
		/// Outdated demo game.
		Huxley1_Demo = 2,
		/// Non-interactive demo game that may play on theatre screens.
		Huxley1_NonInteractiveDemo = 3,
		/// Outdated modified version of Huxley1 for Belvora event.
		Huxley1_Belvora = 4,
		/// In development.
		Huxley2 = 10,
		/// Not released.
		Huxley2_Demo = 11,
		/// Not released.
		Huxley2_NonInteractiveDemo = 12,
		/// In development.
		Huxley3 = 20,
		/// In development.
		Huxmanji = 30,
		/// Tutorial; no image and no collected logs.
		HuxleyTutorial = 40,
		/// Process name cleared by GameHandlerCore before a game starts; not the master launcher.
		Launcher = 100,
		/// Process name cleared by GameHandlerCore before a game starts.
		Phantom = 110,
		/// Process name cleared by GameHandlerCore before a game starts.
		Ferryman = 120,
		/// Process name cleared by GameHandlerCore before a game starts.
		Dispatcher = 130,
		/// Process name cleared by GameHandlerCore before a game starts.
		IkuyoGame = 140,
		/// Listed in InstallationIntegrityChecker's minimal versions for the integrity check.
		ZalvaNor_Core = 150,
		/// Listed in InstallationIntegrityChecker's minimal versions for the integrity check.
		VrEyes = 160,
		/// Listed in InstallationIntegrityChecker's minimal versions for the integrity check.
		ZalvaNor_Tournament = 170,
		/// Clients of this game are started one after another (SettingsManager).
		RiftPong = 180,
		/// Master launcher.
		MasterLauncher = 230,
		/// Client launcher launched by the master launcher.
		ClientLauncher = 231,
		// Values from 240 upwards are reserved for tests.
		/// Game not installed in a test.
		UninstalledTestGame = 240,
		/// Pretending not up to date in a test.
		NeedsUpdateTestGame = 241,
		/// Pretending up to date in a test.
		UpToDateTestGame = 242,
		/// Pretending not owned in a test.
		NotOwnedTestGame = 243,
		/// Pretending any game for a test.
		PretendGameForTests = 244,
		/// Firewall rules for a test.
		FirewallTest = 245,
		/// Games the master launcher names: seat offsets and player-name limits.
		Charades = 50,
		JustDance = 60,
		FourPlayerScavengerHunt = 70,
		TwoPlayerArCarousel = 80,
	}
}
