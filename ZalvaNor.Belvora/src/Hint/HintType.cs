using ZalvaNor.Serialization;


namespace ZalvaNor.Belvora.Hint {
  /// <summary>
  /// Hint type. If the type is TextHint or VoiceHint, you can specify which text or voice clip should be played.
  /// Otherwise, the text or voice clip will also be selected by the hint type.
  /// </summary>
  public enum HintType : ushort {
    /// <summary>
    /// VoiceHint and TextHint need the clip chosen separately; all other values pick it by
    /// themselves.
    /// </summary>
    Unknown = 0,
    VoiceHint = 1,
    TextHint = 2,
    
    // Huxley1
    H1_0_1_TutorialNoTeleport     = 10,
    H1_0_2_TutorialTeleporter     = 11,
    H1_1_1_CubeIntoSlot         = 101, // 1_1 Space Station
    H1_1_2a_ActivateTouchpad1Player = 102,
    H1_1_2b_ActivateTouchpad2Player = 103,
    H1_1_2c_ActivateTouchpad3Player = 104,
    H1_1_2d_ActivateTouchpad4Player = 105,
    H1_2_1_PutCrystalsInMachine      = 201, // 1_2 Surface
    H1_2_2_CrystalsLiveLocation      = 202,
    H1_2_3_GrabStaff                 = 203,
    H1_2_4_ChargingStation           = 204,
    H1_2_5_ChargeStaff               = 205,
    H1_2_6_StaffHitSound             = 206,
    H1_2_7_ColorsToHitInOrder        = 207,
    H1_3_1_ElevatorCall            = 301, // 1_3 Mirrors
    H1_3_2_MoveMirror              = 302, 
    H1_3_3_LaserGreen              = 303,
    H1_3_4_LaserRed                = 304,
    H1_3_5_LaserBlue               = 305,
    H1_3_6a_Platform2Touchpad1Player = 306,
    H1_3_6b_Platform2Touchpad2Player = 307,
    H1_3_6c_Platform2Touchpad3Player = 308,
    H1_3_6d_Platform2Touchpad4Player = 309,
    H1_4_1_CopyMachine                   = 401, // 1_4 Color Wheel
    H1_4_2_ConnectPipes                  = 402,
    H1_4_3_PipesSolution                 = 403,
    H1_4_4_ColorVialToPlatform3          = 404,
    H1_4_5_ColorMixerUsage               = 405,
    H1_4_6_ColorMixerSolution            = 406,
    H1_4_7_VialIntoColorWheel            = 407,
    H1_4_8_ColorWheelSolvedState         = 408,
    H1_4_9_ColorWheelUsage               = 409,
    H1_4_10_ShrinkingMachinePlatform3    = 410,
    H1_5_1_DoorUsage                  = 501, // 1_5 Final platform
    H1_5_2_TeleporterUsage            = 502,
    H1_5_3_LookUp                     = 503,
    H1_5_4a_LiveMinimapMaze1          = 504,
    H1_5_4b_LiveMinimapMaze2          = 505,
    H1_5_5_MazePathSolution           = 506,
    H1_6_1_ConnectorAsTarget         = 601, // Second level platform     
    H1_6_2_DestroyConnector          = 602,
    H1_6_3_DestroyBigBall            = 603
  }
}
