/*
 * Drives a StageController through the calls in the order it needs them. The link is opened first.
 * Homing is started and polled to completion before any move. The X, Y and Z moves are issued back
 * to back and then polled together, so the three axes travel at the same time. The exit code is 1
 * when the link cannot open and 0 otherwise.
 */
using System;
using System.Threading;
using GalbeTor;

namespace StageExample
{
    /// <summary>
    /// Opens the stage link, homes the stage, moves each axis and prints the positions read back.
    /// </summary>
    static class Program
    {
        static int Main()
        {
            StageController stage = new StageController();
            string message;

            if (!stage.OpenCommLink(out message))
            {
                Console.WriteLine("Open failed: " + message);
                return 1;
            }
            Console.WriteLine("Link open: " + stage.IsCommLinkOpen());

            stage.OneStepInitialization(out message);
            Console.WriteLine(message);
            // Polls every 100 ms with no time limit, so the program stays here for as long as
            // homing reports unfinished.
            while (!stage.OneStepInitializationComplete())
            {
                Thread.Sleep(100);
            }
            Console.WriteLine("Homed.");
            PrintPositions(stage);

            stage.MoveXStageToAbsolutePositionMillimeters(2.0f);
            // Y moves by -1.5 mm from the homed position. X and Z go to absolute positions.
            stage.MoveYStageToRelativePositionMilliMeters(-1.5f);
            stage.MoveZStageToAbsolutePositionMillimeters(0.5f);
            while (stage.IsXStageMoving() || stage.IsYStageMoving() || stage.IsZStageMoving())
            {
                Thread.Sleep(50);
            }
            Console.WriteLine("Moved X to 2 mm, Y by -1.5 mm, Z to 0.5 mm.");
            PrintPositions(stage);

            stage.CloseCommLink();
            return 0;
        }

        static void PrintPositions(StageController stage)
        {
            float x = 0, y = 0, z = 0;
            stage.GetAbsoluteXPositionMillimeters(ref x);
            stage.GetAbsoluteYPositionMillimeters(ref y);
            stage.GetAbsoluteZPositionMillimeters(ref z);
            Console.WriteLine("X = {0} mm, Y = {1} mm, Z = {2} mm", x, y, z);
        }
    }
}
