/*
 * Huxmanji scene numbers, consecutive from 0; the three tutorials follow the games at 6 to 8.
 */
namespace ZalvaNor.Belvora.GameEvents {

public enum HuxmanjiScenes : byte
{
    Unknown = 0,
    Huxmanji_PersistentScene,
    Huxmanji_Lobby,
    Huxmanji_BlazingArrows,
    Huxmanji_DroneZone,
    Huxmanji_MidnightMagic,
    Huxmanji_BlazingArrows_Tutorial,
    Huxmanji_DroneZone_Tutorial,
    Huxmanji_MidnightMagic_Tutorial
}
}
