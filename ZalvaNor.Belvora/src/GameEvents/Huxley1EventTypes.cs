/*
 * Numbers the scenes, riddles and tracked player actions of Huxley1 as byte enums. Scenes and
 * riddles take consecutive values from 0, so inserting a member renumbers every later one. Event
 * types are spaced in blocks of ten, one block per riddle.
 */
namespace ZalvaNor.Belvora.GameEvents {

/// <summary>
/// Space_Station_Fail_Scene ends the list at 9.
/// </summary>
public enum Huxley1Scenes : byte
{
    Unknown = 0,
    Start_Room,
    Space_Station ,
    Planet_Surface ,
    Huxley_Present ,
    Huxley_Past ,
    Maze ,
    Brain ,
    Beach ,
    Space_Station_Fail_Scene
}
public enum Huxley1Riddles : byte
{
    Unknown = 0,
    Spaceship ,
    Surface ,
    Mirrors ,
    Color_Mixer ,
    Wheel_Riddle ,
    Pipe_Riddle ,
    Maze ,
    Brain
}
/// <summary>
/// The tens digit of each value equals the Huxley1Riddles value in the same order. For example,
/// Surface_Grab_Mace = 22 gives 2, which is Surface. The 40s to 60s all start with Huxleys_Past and
/// line up with Color_Mixer, Wheel_Riddle and Pipe_Riddle.
/// </summary>
public enum Huxley1EventTypes : byte
{
    Unknown = 0,
    Spaceship_Pull_Up_Shutter = 10,
    Spaceship_Grab_Cube = 11,
    Spaceship_Put_Cube = 12,
    Spaceship_Activate_Touchpad = 13,
    Surface_Grab_Crystal = 20,
    Surface_Put_Crystal = 21,
    Surface_Grab_Mace = 22,
    Surface_Charge_Mace = 23,
    Surface_Activate_Tone = 24,
    Mirrors_Grab_Mirror = 30,
    Mirrors_Redirect_Mirror_At_Least_1_Sec = 31,
    Mirrors_Set_Mirror_Correct = 32,
    Mirrors_Call_Elevator = 33,
    Mirrors_Put_Hand_On_Touchpad = 34,
    Huxleys_Past_Grab_Vial = 40,
    Huxleys_Past_Put_Vial = 41,
    Huxleys_Past_Put_In_Color_Mixer_Dock = 42,
    Huxleys_Past_Put_In_Color_Mixer_Mixing_Place = 43,
    Huxleys_Past_Recycle_Vial = 44,
    Huxleys_Past_Pull_Lever = 45,
    Huxleys_Past_Bottle_Color = 46,
    Huxleys_Past_Bottle_Correct_Color = 47,
    Huxleys_Past_Wheel_Riddle_Turn_Wheel = 50,
    Huxleys_Past_Wheel_Riddle_Match_Color = 51,
    Huxleys_Past_Wheel_Riddle_Put_Red_Correct = 52,
    Huxleys_Past_Wheel_Riddle_Put_Blue_Correct = 53,
    Huxleys_Past_Wheel_Riddle_Put_Green_Correct = 54,
    Huxleys_Past_Wheel_Riddle_Solve_Riddle = 55,
    Huxleys_Past_Pipe_Riddle_Grab_Pipe = 60,
    Huxleys_Past_Pipe_Riddle_Copy_Pipe = 61,
    Huxleys_Past_Pipe_Riddle_Put_Pipe = 62,
    Huxleys_Past_Pipe_Riddle_Put_Copied_Pipe = 63,
    Huxleys_Past_Pipe_Riddle_Placed_T_Pipe_Correct = 64,
    Huxleys_Past_Pipe_Riddle_Solve_Riddle = 65,
    Maze_Pressed_Open_Door_Button = 70,
    Maze_Used_Teleporter = 71,
    Maze_Discover_Other_Maze = 72,
    Maze_Put_Hand_On_Touchpad = 73,
    Brain_Grab_Ball = 80,
    Brain_Destroy_Synapses = 81,
    Brain_Destroy_Large_Ball = 82
}
}
