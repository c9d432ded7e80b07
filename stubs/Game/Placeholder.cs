// Stand-in for the game.
namespace Il2CppScheduleOne { }
