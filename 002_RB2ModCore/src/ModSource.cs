/*
 * Four source kinds, each with a fixed integer value from 0 to 3.
 */
namespace RB2ModCore;

public enum ModSource
{
    Package = 0,
    WorkingFolder = 1,
    Game = 2,
    Replace = 3,
}
