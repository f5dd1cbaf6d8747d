/*
 * Scene numbers for Huxley2, consecutive from 0 up to FinalScene at 7.
 */
namespace ZalvaNor.Belvora.GameEvents {

public enum Huxley2Scenes : byte
{
    Unknown = 0,
    Start_Room,
    Lighthouse , 
    Airship1 ,
    Desert ,
    Airship2 ,
    Ice ,
    FinalScene
}
}
