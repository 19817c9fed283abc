/*
 * Drives a three-axis motorized stage over a serial link. It builds nine-byte command frames from
 * the TMCL constants, sends them through TrinamicComPort and checks each reply's command number
 * and checksum. Every command to the controller goes through SendCmd, which holds one lock around
 * each send/receive exchange so the initialization thread and caller threads never interleave
 * frames. Initialization runs on its own thread as a state machine: it starts the Z reference
 * search, polls all three axes every 100 ms, then starts Y, then X, and marks the stage READY once
 * X finishes. Move and position methods convert between millimeters, micrometers and microsteps,
 * using one scale for X and Y and another for Z, whose sign is flipped on every Z move and on Z
 * readback. Until the link is open, SendCmd refuses every command: moves and setters return false,
 * position reads leave their output untouched, and status checks report motion.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace GalbeTor
{
    public class StageController
    {
        /// <summary>
        /// Initialization steps in the order the init thread walks them: Z, then Y, then X, then
        /// READY. UNINITIALIZED is the field's default because it is the enum's first member (value
        /// 0).
        /// </summary>
        enum InitializationStates { UNINITIALIZED, STARTING_INITIALIZATION, Z_MOVING, Y_MOVING, X_MOVING, READY }

        #region CONTROLLER PARAMETERS

        /// <summary>
        /// Module address written as byte 0 of every frame this class sends.
        /// </summary>
        private const byte DEFAULT_ADDRESS = 1;
        /// <summary>
        /// Motor indices written as byte 3 of each frame. Z_MOTOR's negated sign convention is
        /// applied only in the Z move and Z readback methods.
        /// </summary>
        private const byte X_MOTOR = 0;
        private const byte Y_MOTOR = 1;
        private const byte Z_MOTOR = 2;
        /// <summary>
        /// Y homing settings sent by InitializeYAxisToReferencePoint. The xyDefault properties
        /// return the Y speed and acceleration; the X values below are the same, 450 and 50.
        /// </summary>
        private const int Y_INIT_Max_Current = 100;
        private const int Y_INIT_Standby_Current = 8;
        private const int Y_INIT_Microstep_Resolution = 4;
        private const int Y_INIT_Ramp_Divisor = 7;
        private const int Y_INIT_Pulse_Divisor = 1;
        private const int Y_INIT_Positioning_Speed = 450;
        private const int Y_INIT_Max_Acceleration = 50;
        private const int Y_INIT_Ref_Search_Speed = 100;
        private const int Y_INIT_Ref_Switch_Speed = 50;

        /// <summary>
        /// X homing settings sent by InitializeXAxisToReferencePoint. For the reference search
        /// speed, that method passes the literal 100 rather than X_INIT_Ref_Search_Speed; the two
        /// values are equal.
        /// </summary>
        private const int X_INIT_Max_Current = 100;
        private const int X_INIT_Standby_Current = 8;
        private const int X_INIT_Microstep_Resolution = 4;
        private const int X_INIT_Ramp_Divisor = 7;
        private const int X_INIT_Pulse_Divisor = 1;
        private const int X_INIT_Positioning_Speed = 450;
        private const int X_INIT_Max_Acceleration = 50;
        private const int X_INIT_Ref_Search_Speed = 100;
        private const int X_INIT_Ref_Switch_Speed = 50;

        /// <summary>
        /// Z homing settings. Z has no reference switch speed entry, and
        /// InitializeZAxisToReferencePoint sends none.
        /// </summary>
        private const int Z_INIT_Max_Current = 60;
        private const int Z_INIT_Standby_Current = 8;
        private const int Z_INIT_Microstep_Resolution = 6;
        private const int Z_INIT_Ramp_Divisor = 7;
        private const int Z_INIT_Pulse_Divisor = 1;
        private const int Z_INIT_Positioning_Speed = 250;
        private const int Z_INIT_Max_Acceleration = 50;
        private const int Z_INIT_Ref_Search_Speed = 120;

        /// <summary>
        /// Sent as the RIGHT_SW_STOP_ONLY parameter for all three axes during their
        /// reference-search setup.
        /// </summary>
        private const int Ref_Search_Right_Stop_Switch_Only = 65;
        private const int Ref_Search_Left_Stop_Switch_Only = 1;

        /// <summary>
        /// Bounds exposed through the xy* properties. SetXAxisMaximumSpeed and the other setters
        /// send values as given, without checking them against these bounds.
        /// </summary>
        private const int LowerMaximumPositioningVelocity = 0;
        private const int UpperMaximumPositioningVelocity = 2047;
        private const int LowerMaximumAcceleration = 0;
        private const int UpperMaximumAcceleration = 2047;

        /// <summary>
        /// Scale shared by X and Y. For example, 3200 microsteps converts to 1000 µm (1 mm) and
        /// back.
        /// </summary>
        private const int MICROSTEPS_PER_MM = 3200;
        /// <summary>
        /// Z scale. 11 × 36428 = 400708, which is why Z_MAX_TRAVEL_MICROSTEPS agrees with
        /// Z_MAX_TRAVEL_MILLIMETERS.
        /// </summary>
        private const int Z_MICROSTEPS_PER_MM = 36428;
        private const int REPLY_MESSAGE_TIMEOUT_MS = 2000;

        /// <summary>
        /// Offsets added by the Move…RelativeToMicroplateHomeMillimeters methods, so the 0 mm
        /// passed in those calls lands on these absolute step counts.
        /// </summary>
        private const int X_MICROPLATE_HOME_MICROSTEPS = 19200;
        private const int Y_MICROPLATE_HOME_MICROSTEPS = -266074;
        private const int Z_HOME_MICROSTEPS = 0;

        /// <summary>
        /// Travel limits in raw controller steps, exposed through the *MaximumAxisTravelMicrosteps
        /// properties. X and Y are negative. Converted, X is -127187 µm and Y is -78125 µm.
        /// </summary>
        private const int X_MAX_TRAVEL_MICROSTEPS = -407000;
        private const int Y_MAX_TRAVEL_MICROSTEPS = -250000;
        public const float Z_MAX_TRAVEL_MILLIMETERS = 11.0f;
        private const int Z_MAX_TRAVEL_MICROSTEPS = 400708;  // 11mm

        #endregion

        /// <summary>
        /// Created once in the constructor and never replaced. It stays closed until OpenCommLink
        /// opens it.
        /// </summary>
        private TrinamicComPort m_trinamicComPort;
        /// <summary>
        /// Guards only the exchange inside SendCmd. Each call's frame goes out and its reply is
        /// read before another thread can send.
        /// </summary>
        private Object m_sendCmdLockObj;
        /// <summary>
        /// Written by OneStepInitialization and by the init thread. Read by abortStageMovement,
        /// OneStepInitializationComplete and the thread's own guard and switch.
        /// </summary>
        private InitializationStates m_initializationState;
        /// <summary>
        /// The most recently started init thread. Its IsAlive state keeps OneStepInitialization
        /// from starting a second one.
        /// </summary>
        private Thread m_initThread;

        /// <summary>
        /// Read-only views of the class constants for callers. The X and Y defaults share the Y
        /// values.
        /// </summary>
        public int xyDefaultMaximumPositioningSpeed { get { return Y_INIT_Positioning_Speed; } }
        public int xyDefaultMaximumAcceleration { get { return Y_INIT_Max_Acceleration; } }
        public int xyLowerMaximumPositioningVelocity { get { return LowerMaximumPositioningVelocity; } }
        public int xyUpperMaximumPositioningVelocity { get { return UpperMaximumPositioningVelocity; } }
        public int xyLowerMaximumAcceleration { get { return LowerMaximumAcceleration; } }
        public int xyUpperMaximumAcceleration { get { return UpperMaximumAcceleration; } }
        public int xMaximumAxisTravelMicrosteps { get { return X_MAX_TRAVEL_MICROSTEPS; } }
        public int yMaximumAxisTravelMicrosteps { get { return Y_MAX_TRAVEL_MICROSTEPS; } }
        public int zMaximumAxisTravelMicrosteps { get { return Z_MAX_TRAVEL_MICROSTEPS; } }

        /// <summary>
        /// Does not open the port; commands fail until OpenCommLink succeeds.
        /// </summary>
        public StageController()
        {
            m_trinamicComPort = new TrinamicComPort();
            m_sendCmdLockObj = new Object();
        }

        /// <summary>
        /// What abort means depends on the state. Once READY, it sends a motor stop to each axis.
        /// Before that, it only lowers the thread's run flag and sends nothing itself.
        /// </summary>
        public void abortStageMovement()
        {
            if (InitializationStates.READY == m_initializationState)
            {
                StopXMotor();
                StopYMotor();
                StopZMotor();
            }
            else
            {
                // The init loop checks this flag between 100 ms polls. When it exits, it sends
                // stop-reference-search to all three axes. The state stays wherever it was, so a
                // later OneStepInitialization restarts from Z.
                m_runInitializationThread = false;
            }
        }

        /// <summary>
        /// Returns true when initialization is running, already done, or was just started. Returns
        /// false only when the port cannot be opened. errorDescription carries a message in every
        /// case, including success.
        /// </summary>
        public bool OneStepInitialization(out string errorDescription)
        {
            bool returnValue = false;

            // The flag is raised before the checks. A call made while a thread is still running
            // therefore also sets the flag back to true.
            m_runInitializationThread = true;

            if (null != m_initThread && m_initThread.IsAlive)
            {
                errorDescription = "The stage is already being initialized.";
                returnValue = true;
            }
            else if (InitializationStates.READY == m_initializationState)
            {
                errorDescription = "The stage is already initialized; already READY state!";
                returnValue = true;
            }
            else
            {
                string tempErrorMsg = "";

                if (!OpenCommLink(out tempErrorMsg))
                {
                    Trace.WriteLine(tempErrorMsg);
                    errorDescription = tempErrorMsg;
                }
                else
                {
                    // Set before Start, because the thread exits at once unless it finds this
                    // exact state.
                    m_initializationState = InitializationStates.STARTING_INITIALIZATION;

                    m_initThread = new Thread(InitializationThreadFunction);
                    m_initThread.Start();

                    errorDescription = "Successfully started initialization.";
                    returnValue = true;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Non-blocking poll. It turns true only after the init thread has seen all three reference
        /// searches finish in order.
        /// </summary>
        public bool OneStepInitializationComplete()
        {
            return (InitializationStates.READY == m_initializationState);
        }

        /// <summary>
        /// Loop control for the init thread. It is cleared by abortStageMovement or by the thread
        /// itself on reaching READY.
        /// </summary>
        private bool m_runInitializationThread = true;
        /// <summary>
        /// Runs on m_initThread. Each pass sleeps 100 ms, queries the Z, Y and X search status in
        /// that order, and advances the state only when none reports motion. Example: in Z_MOVING,
        /// once Z reports 0, Y's search is started and the state becomes Y_MOVING. The next idle
        /// pass starts X, and the pass after that sets READY.
        /// </summary>
        private void InitializationThreadFunction()
        {
            Trace.WriteLine("Starting InitializationThreadFunction() ------------------------------------");

            // Guards against being started in any state other than the one OneStepInitialization
            // sets just before Start.
            if (m_initializationState != InitializationStates.STARTING_INITIALIZATION)
            {
                Trace.WriteLine("InitializationThreadFunction() FAILED, not correct state!");
                return;
            }

            // The switch polarity is set up front. Each axis init method sends it again before its
            // own search.
            nonInvertedSwitchPolarities();

            Trace.WriteLine(string.Format("Transitioning from {0} to {1}.", InitializationStates.STARTING_INITIALIZATION.ToString(), InitializationStates.Z_MOVING.ToString()));
            m_initializationState = InitializationStates.Z_MOVING;

            // Only Z is started here. Y and X are started from the switch below once the earlier
            // axis is idle.
            InitializeZAxisToReferencePoint();

            while (m_runInitializationThread)
            {
                System.Threading.Thread.Sleep(100);

                // A status query that is not sent counts as moving. If the port closes mid-init,
                // the loop keeps polling until the flag is cleared.
                if (zAxisReferenceSearchMoving())
                {
                    Trace.WriteLine("Z axis is moving, pause ...");
                    continue;
                }

                if (yAxisReferenceSearchMoving())
                {
                    Trace.WriteLine("Y axis is moving, pause ...");
                    continue;
                }

                if (xAxisReferenceSearchMoving())
                {
                    Trace.WriteLine("X axis is moving, pause ...");
                    continue;
                }

                Trace.WriteLine("*************************************************** NO AXIS IS MOVING ***************************************************");
                // Each idle pass moves one step forward. Starting the next search is a call that
                // returns right away, so the next pass polls it.
                switch (m_initializationState)
                {
                    case InitializationStates.Z_MOVING:
                        InitializeYAxisToReferencePoint();
                        Trace.WriteLine(string.Format("Transitioning from {0} to {1}.", InitializationStates.Z_MOVING.ToString(), InitializationStates.Y_MOVING.ToString()));
                        m_initializationState = InitializationStates.Y_MOVING;
                        break;

                    case InitializationStates.Y_MOVING:
                        InitializeXAxisToReferencePoint();
                        Trace.WriteLine(string.Format("Transitioning from {0} to {1}.", InitializationStates.Y_MOVING.ToString(), InitializationStates.X_MOVING.ToString()));
                        m_initializationState = InitializationStates.X_MOVING;
                        break;

                    // No further search is started. Clearing the flag ends the loop after this
                    // pass.
                    case InitializationStates.X_MOVING:
                        Trace.WriteLine(string.Format("Transitioning from {0} to {1}.", InitializationStates.X_MOVING.ToString(), InitializationStates.READY.ToString()));
                        m_initializationState = InitializationStates.READY;
                        m_runInitializationThread = false;
                        break;
                }
            }

            // Reached both on normal completion and on abort. Every search is stopped, whether or
            // not it was running.
            StopZAxisReferenceSearch();
            StopXAxisReferenceSearch();
            StopYAxisReferenceSearch();

            Trace.WriteLine("Ending InitializationThreadFunction() ------------------------------------");
        }

        /// <summary>
        /// If the port is already open, returns true without reopening. Otherwise the result is the
        /// port's IsOpen after the attempt, and errorMsg holds Open's message or the exception
        /// text.
        /// </summary>
        public bool OpenCommLink(out string errorMsg)
        {
            errorMsg = "Port failed to open!";

            if (m_trinamicComPort.IsOpen)
            {
                return true;
            }

            try
            {
                m_trinamicComPort.Open(out errorMsg);
            }
            catch (Exception ex)
            {
                errorMsg = string.Format("Failed to open COM port - {0}", ex.Message);
                Trace.WriteLine(errorMsg);
            }

            // The result is read from IsOpen, not from Open, so a failed or throwing Open yields
            // false.
            return m_trinamicComPort.IsOpen;
        }

        public bool IsCommLinkOpen()
        {
            return m_trinamicComPort.IsOpen;
        }

        /// <summary>
        /// After closing, SendCmd refuses all commands until OpenCommLink is called again.
        /// </summary>
        public void CloseCommLink()
        {
            m_trinamicComPort.Close();
        }

        /// <summary>
        /// Sends one SGP frame with TMCL.GPEndPolaritySwitch as the type, bank byte 0 and value 0.
        /// The reply is ignored.
        /// </summary>
        private void nonInvertedSwitchPolarities()
        {
            TmclReplyMessage tempTmclReplyMessage = null;

            byte address = DEFAULT_ADDRESS;
            byte command = TMCL.Commands.SGP;
            byte type = TMCL.GPEndPolaritySwitch;
            int aMotor = 0;
            int value = 0;
            SendCmd(address, command, type, (byte)aMotor, value, ref tempTmclReplyMessage);
        }

        //=========================================================================================================================================
        //=========================================================================================================================================
        //=========================================================================================================================================
        // X Axis Initialization
        //=========================================================================================================================================
        //=========================================================================================================================================
        //=========================================================================================================================================
        public void InitializeXAxisToReferencePoint()
        {
            // Sends the switch polarity, then SAP writes for X's homing mode, currents,
            // resolution, divisors, speeds, acceleration and switch settings, and finally the RFS
            // start. Every reply is ignored, and the method returns without waiting for the
            // search.
            Trace.WriteLine("InitializeXAxisToReferencePoint() ................");
            TmclReplyMessage tempTmclReplyMessage = null;

            nonInvertedSwitchPolarities();

            // Home reference type, switch use and clear-before-search are all set to 0 for X, as
            // for Y. Z sends 1 for switch use.
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.HOME_REFERENCE_TYPE, X_MOTOR, 0, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.HOME_USE_EITHER_SWITCHES, X_MOTOR, 0, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.HOME_CLEAR_ACTUAL_POSITION_BEFORE_SEARCH, X_MOTOR, 0, ref tempTmclReplyMessage);

            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.MAX_CURRENT, X_MOTOR, X_INIT_Max_Current, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.STANDBY_CURRENT, X_MOTOR, X_INIT_Standby_Current, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.MICROSTEP_RESOLUTION, X_MOTOR, X_INIT_Microstep_Resolution, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.RAMP_DIVISOR, X_MOTOR, X_INIT_Ramp_Divisor, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.PULSE_DIVISOR, X_MOTOR, X_INIT_Pulse_Divisor, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.MAX_POSITIONING_SPEED, X_MOTOR, X_INIT_Positioning_Speed, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.MAX_ACCELERATION, X_MOTOR, X_INIT_Max_Acceleration, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.RIGHT_SW_STOP_ONLY, X_MOTOR, Ref_Search_Right_Stop_Switch_Only, ref tempTmclReplyMessage);
            // Literal 100, the same value as X_INIT_Ref_Search_Speed.
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.REFERENCE_SEARCH_SPEED, X_MOTOR, 100, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.REF_SWITCH_SPEED, X_MOTOR, X_INIT_Ref_Switch_Speed, ref tempTmclReplyMessage);
            // Sent last, so the search runs with the parameters written just above. Progress is
            // read with xAxisReferenceSearchMoving.
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.RFS, TMCL.ReferenceSearchCommand.START_REFERENCE_SEARCH, X_MOTOR, 0, ref tempTmclReplyMessage);
        }

        /// <summary>
        /// RFS stop for X. The init thread sends it after its loop exits.
        /// </summary>
        public void StopXAxisReferenceSearch()
        {
            TmclReplyMessage tempTmclReplyMessage = null;
            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.RFS, TMCL.ReferenceSearchCommand.STOP_REFERENCE_SEARCH, X_MOTOR, 0, ref tempTmclReplyMessage);
        }

        /// <summary>
        /// Sends the RFS status query for X. A non-zero reply Value counts as searching, and 0
        /// counts as finished.
        /// </summary>
        public bool xAxisReferenceSearchMoving()
        {
            TmclReplyMessage tempTmclReplyMessage = null;
            bool sent = SendCmd(DEFAULT_ADDRESS, TMCL.Commands.RFS, TMCL.ReferenceSearchCommand.REFERENCE_SEARCH_STATUS, X_MOTOR, 0, ref tempTmclReplyMessage);

            // A query that failed, for example because the port is closed, has no reply to read;
            // like a failed position query in ReachedAxisPosition, it reads as still moving. The
            // same holds for the Y and Z status checks.
            if (!sent || tempTmclReplyMessage.Value != 0)
            {
                return true;
            }
            return false;
        }

        //=========================================================================================================================================
        //=========================================================================================================================================
        //=========================================================================================================================================
        // Y Axis Initialization
        //=========================================================================================================================================
        //=========================================================================================================================================
        //=========================================================================================================================================
        public void InitializeYAxisToReferencePoint()
        {
            // Same sequence as the X setup, using the Y constants throughout, including
            // Y_INIT_Ref_Search_Speed.
            Trace.WriteLine("InitializeYAxisToReferencePoint() ................");
            TmclReplyMessage tempTmclReplyMessage = null;

            nonInvertedSwitchPolarities();

            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.HOME_REFERENCE_TYPE, Y_MOTOR, 0, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.HOME_USE_EITHER_SWITCHES, Y_MOTOR, 0, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.HOME_CLEAR_ACTUAL_POSITION_BEFORE_SEARCH, Y_MOTOR, 0, ref tempTmclReplyMessage);

            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.MAX_CURRENT, Y_MOTOR, Y_INIT_Max_Current, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.STANDBY_CURRENT, Y_MOTOR, Y_INIT_Standby_Current, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.MICROSTEP_RESOLUTION, Y_MOTOR, Y_INIT_Microstep_Resolution, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.RAMP_DIVISOR, Y_MOTOR, Y_INIT_Ramp_Divisor, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.PULSE_DIVISOR, Y_MOTOR, Y_INIT_Pulse_Divisor, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.MAX_POSITIONING_SPEED, Y_MOTOR, Y_INIT_Positioning_Speed, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.MAX_ACCELERATION, Y_MOTOR, Y_INIT_Max_Acceleration, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.RIGHT_SW_STOP_ONLY, Y_MOTOR, Ref_Search_Right_Stop_Switch_Only, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.REFERENCE_SEARCH_SPEED, Y_MOTOR, Y_INIT_Ref_Search_Speed, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.REF_SWITCH_SPEED, Y_MOTOR, Y_INIT_Ref_Switch_Speed, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.RFS, TMCL.ReferenceSearchCommand.START_REFERENCE_SEARCH, Y_MOTOR, 0, ref tempTmclReplyMessage);
        }

        /// <summary>
        /// RFS stop for Y, sent by the init thread after its loop.
        /// </summary>
        public void StopYAxisReferenceSearch()
        {
            TmclReplyMessage tempTmclReplyMessage = null;
            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.RFS, TMCL.ReferenceSearchCommand.STOP_REFERENCE_SEARCH, Y_MOTOR, 0, ref tempTmclReplyMessage);
        }

        /// <summary>
        /// Y counterpart of xAxisReferenceSearchMoving. A non-zero Value or an unsent query reads
        /// as still searching.
        /// </summary>
        public bool yAxisReferenceSearchMoving()
        {
            TmclReplyMessage tempTmclReplyMessage = null;
            bool sent = SendCmd(DEFAULT_ADDRESS, TMCL.Commands.RFS, TMCL.ReferenceSearchCommand.REFERENCE_SEARCH_STATUS, Y_MOTOR, 0, ref tempTmclReplyMessage);

            if (!sent || tempTmclReplyMessage.Value != 0)
            {
                return true;
            }
            return false;
        }

        //=========================================================================================================================================
        //=========================================================================================================================================
        //=========================================================================================================================================
        // Z Axis Initialization
        //=========================================================================================================================================
        //=========================================================================================================================================
        //=========================================================================================================================================
        public void InitializeZAxisToReferencePoint()
        {
            // Same sequence as the X and Y setup with the Z constants, except that switch use is 1
            // and no reference switch speed is sent.
            Trace.WriteLine("InitializeZAxisToReferencePoint() ................");
            TmclReplyMessage tempTmclReplyMessage = null;

            nonInvertedSwitchPolarities();

            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.HOME_REFERENCE_TYPE, Z_MOTOR, 0, ref tempTmclReplyMessage);
            // Z is the only axis that sends 1 here. X and Y send 0.
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.HOME_USE_EITHER_SWITCHES, Z_MOTOR, 1, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.HOME_CLEAR_ACTUAL_POSITION_BEFORE_SEARCH, Z_MOTOR, 0, ref tempTmclReplyMessage);

            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.MAX_CURRENT, Z_MOTOR, Z_INIT_Max_Current, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.STANDBY_CURRENT, Z_MOTOR, Z_INIT_Standby_Current, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.MICROSTEP_RESOLUTION, Z_MOTOR, Z_INIT_Microstep_Resolution, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.RAMP_DIVISOR, Z_MOTOR, Z_INIT_Ramp_Divisor, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.PULSE_DIVISOR, Z_MOTOR, Z_INIT_Pulse_Divisor, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.MAX_POSITIONING_SPEED, Z_MOTOR, Z_INIT_Positioning_Speed, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.MAX_ACCELERATION, Z_MOTOR, Z_INIT_Max_Acceleration, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.RIGHT_SW_STOP_ONLY, Z_MOTOR, Ref_Search_Right_Stop_Switch_Only, ref tempTmclReplyMessage);
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.REFERENCE_SEARCH_SPEED, Z_MOTOR, Z_INIT_Ref_Search_Speed, ref tempTmclReplyMessage);
            // Starts the Z search that InitializationThreadFunction polls first.
            SendCmd(        DEFAULT_ADDRESS, TMCL.Commands.RFS, TMCL.ReferenceSearchCommand.START_REFERENCE_SEARCH, Z_MOTOR, 0, ref tempTmclReplyMessage);
        }

        /// <summary>
        /// RFS stop for Z.
        /// </summary>
        public void StopZAxisReferenceSearch()
        {
            TmclReplyMessage tempTmclReplyMessage = null;
            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.RFS, TMCL.ReferenceSearchCommand.STOP_REFERENCE_SEARCH, Z_MOTOR, 0, ref tempTmclReplyMessage);
        }

        /// <summary>
        /// Z counterpart of the X and Y status checks, with the same rule for non-zero and unsent
        /// replies.
        /// </summary>
        public bool zAxisReferenceSearchMoving()
        {
            TmclReplyMessage tempTmclReplyMessage = null;
            bool sent = SendCmd(DEFAULT_ADDRESS, TMCL.Commands.RFS, TMCL.ReferenceSearchCommand.REFERENCE_SEARCH_STATUS, Z_MOTOR, 0, ref tempTmclReplyMessage);

            if (!sent || tempTmclReplyMessage.Value != 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes MAX_POSITIONING_SPEED for Y directly. It returns SendCmd's result and applies no
        /// range check here.
        /// </summary>
        public bool SetYAxisMaximumSpeed(int speed)
        {
            TmclReplyMessage tempTmclReplyMessage = null;
            return SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.MAX_POSITIONING_SPEED, Y_MOTOR, speed, ref tempTmclReplyMessage);
        }

        /// <summary>
        /// Writes MAX_ACCELERATION for Y and returns SendCmd's result.
        /// </summary>
        public bool SetYAxisMaximumAcceleration(int acceleration)
        {
            TmclReplyMessage tempTmclReplyMessage = null;
            return SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.MAX_ACCELERATION, Y_MOTOR, acceleration, ref tempTmclReplyMessage);
        }

        /// <summary>
        /// X counterpart of SetYAxisMaximumSpeed.
        /// </summary>
        public bool SetXAxisMaximumSpeed(int speed)
        {
            TmclReplyMessage tempTmclReplyMessage = null;
            return SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.MAX_POSITIONING_SPEED, X_MOTOR, speed, ref tempTmclReplyMessage);
        }

        /// <summary>
        /// X counterpart of SetYAxisMaximumAcceleration.
        /// </summary>
        public bool SetXAxisMaximumAcceleration(int acceleration)
        {
            TmclReplyMessage tempTmclReplyMessage = null;
            return SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.MotionControlParameters.MAX_ACCELERATION, X_MOTOR, acceleration, ref tempTmclReplyMessage);
        }

        /// <summary>
        /// Converts through whole micrometers, so the reading has 1 µm resolution, truncated.
        /// Example: -266074 steps → 1000 × -266074 / 3200 = -83148 µm → -83.148 mm. On failure the
        /// output is left unchanged.
        /// </summary>
        public bool GetAbsoluteYPositionMillimeters(ref float yAbsolutePositionMillimeters)
        {
            bool returnValue = false;
            int yAbsolutePositionMicroSteps = 0;

            if (GetAbsoluteYPositionMicroSteps(ref yAbsolutePositionMicroSteps))
            {
                int microMeters = ConvertMicroStepsToMicrometers(yAbsolutePositionMicroSteps);
                yAbsolutePositionMillimeters = (float)microMeters / 1000.0f;
                returnValue = true;
            }
            return returnValue;
        }

        public bool GetAbsoluteXPositionMillimeters(ref float xAbsolutePositionMillimeters)
        {
            bool returnValue = false;
            int xAbsolutePositionMicroSteps = 0;

            if (GetAbsoluteXPositionMicroSteps(ref xAbsolutePositionMicroSteps))
            {
                int microMeters = ConvertMicroStepsToMicrometers(xAbsolutePositionMicroSteps);
                xAbsolutePositionMillimeters = (float)microMeters / 1000.0f;
                returnValue = true;
            }
            return returnValue;
        }

        /// <summary>
        /// Uses the Z scale on the already-negated step count. Example: raw -36428 → 36428 → 1000
        /// µm → 1.0 mm.
        /// </summary>
        public bool GetAbsoluteZPositionMillimeters(ref float zAbsolutePositionMillimeters)
        {
            bool returnValue = false;
            int zAbsolutePositionMicroSteps = 0;

            if (GetAbsoluteZPositionMicroSteps(ref zAbsolutePositionMicroSteps))
            {
                int microMeters = ConvertZMicroStepsToMicrometers(zAbsolutePositionMicroSteps);
                zAbsolutePositionMillimeters = (float)microMeters / 1000.0f;
                returnValue = true;
            }
            return returnValue;
        }

        /// <summary>
        /// Reads ACTUAL_POSITION with GAP. The output is written only when SendCmd verifies the
        /// reply, and the reply is also traced.
        /// </summary>
        public bool GetAbsoluteYPositionMicroSteps(ref int yAbsolutePositionMicroSteps)
        {
            bool returnValue = false;
            TmclReplyMessage tempTmclReplyMessage = null;

            if (SendCmd(DEFAULT_ADDRESS, TMCL.Commands.GAP, TMCL.MotionControlParameters.ACTUAL_POSITION, Y_MOTOR, 0, ref tempTmclReplyMessage))
            {
                returnValue = true;
                yAbsolutePositionMicroSteps = tempTmclReplyMessage.Value;
                Trace.WriteLine(string.Format("GetAbsoluteYPositionMicroSteps = {0}", tempTmclReplyMessage.ToString()));
            }

            return returnValue;
        }

        /// <summary>
        /// Same as the Y read for X, without the trace.
        /// </summary>
        public bool GetAbsoluteXPositionMicroSteps(ref int xAbsolutePositionMicroSteps)
        {
            bool returnValue = false;
            TmclReplyMessage tempTmclReplyMessage = null;

            if (SendCmd(DEFAULT_ADDRESS, TMCL.Commands.GAP, TMCL.MotionControlParameters.ACTUAL_POSITION, X_MOTOR, 0, ref tempTmclReplyMessage))
            {
                returnValue = true;
                xAbsolutePositionMicroSteps = tempTmclReplyMessage.Value;
            }

            return returnValue;
        }

        /// <summary>
        /// Negates the raw value. MoveZStageTo…MicroSteps negate on the way out, so a position
        /// written and read back keeps its sign.
        /// </summary>
        public bool GetAbsoluteZPositionMicroSteps(ref int zAbsolutePositionMicroSteps)
        {
            bool returnValue = false;
            TmclReplyMessage tempTmclReplyMessage = null;

            if (SendCmd(DEFAULT_ADDRESS, TMCL.Commands.GAP, TMCL.MotionControlParameters.ACTUAL_POSITION, Z_MOTOR, 0, ref tempTmclReplyMessage))
            {
                returnValue = true;
                zAbsolutePositionMicroSteps = tempTmclReplyMessage.Value;
                zAbsolutePositionMicroSteps = zAbsolutePositionMicroSteps * -1;
            }

            return returnValue;
        }

        /// <summary>
        /// True whenever ReachedAxisPosition is false, including when the velocity query fails.
        /// </summary>
        public bool IsXStageMoving()
        {
            return (!ReachedAxisPosition(X_MOTOR));
        }

        public bool IsYStageMoving()
        {
            return (!ReachedAxisPosition(Y_MOTOR));
        }

        public bool IsZStageMoving()
        {
            return (!ReachedAxisPosition(Z_MOTOR));
        }

        /// <summary>
        /// MST frame for X with type 0 and value 0. Returns whether the reply verified.
        /// </summary>
        public bool StopXMotor()
        {
            byte address = DEFAULT_ADDRESS;
            byte command = TMCL.Commands.MST;
            byte type = 0;
            byte aMotor = X_MOTOR;
            byte value = 0;
            TmclReplyMessage tempTmclReplyMessage = null;

            bool returnValue = SendCmd(address, command, type, aMotor, value, ref tempTmclReplyMessage);

            return returnValue;
        }

        /// <summary>
        /// MST frame for Y. It is used by abortStageMovement once READY.
        /// </summary>
        public bool StopYMotor()
        {
            byte address = DEFAULT_ADDRESS;
            byte command = TMCL.Commands.MST;
            byte type = 0;
            byte aMotor = Y_MOTOR;
            byte value = 0;
            TmclReplyMessage tempTmclReplyMessage = null;

            bool returnValue = SendCmd(address, command, type, aMotor, value, ref tempTmclReplyMessage);

            return returnValue;
        }

        /// <summary>
        /// MST frame for Z.
        /// </summary>
        public bool StopZMotor()
        {
            byte address = DEFAULT_ADDRESS;
            byte command = TMCL.Commands.MST;
            byte type = 0;
            byte aMotor = Z_MOTOR;
            byte value = 0;
            TmclReplyMessage tempTmclReplyMessage = null;

            bool returnValue = SendCmd(address, command, type, aMotor, value, ref tempTmclReplyMessage);

            return returnValue;
        }

        /// <summary>
        /// Returns fixed values, -6 and -127, and touches no hardware. -127 lies just inside
        /// X_MAX_TRAVEL_MICROSTEPS, which converts to -127187 µm.
        /// </summary>
        public static void GetXAbsoluteRangeMicrometers(out float xMinimumMillimeters, out float xMaximumMillimeters)
        {
            xMinimumMillimeters = -6.0f;
              xMaximumMillimeters = -127.0f;
        }

        /// <summary>
        /// Fixed values 83 and -78. -78 lies just inside Y_MAX_TRAVEL_MICROSTEPS, which converts to
        /// -78125 µm.
        /// </summary>
        public static void GetYAbsoluteRangeMicrometers(out float yMinimumMillimeters, out float yMaximumMillimeters)
        {
            yMinimumMillimeters = 83.0f;
              yMaximumMillimeters = -78.0f;
        }

        /// <summary>
        /// Multiplies in long so that 1000 × microSteps cannot overflow int. Division truncates
        /// toward zero, so 3 steps → 3000 / 3200 = 0 µm, and 3200 → 1000.
        /// </summary>
        public static int ConvertMicroStepsToMicrometers(int microSteps)
        {
            return (int)(1000L * (long)microSteps / (long)MICROSTEPS_PER_MM);
        }

        /// <summary>
        /// Example: 1500 µm → 3200 × 1500 / 1000 = 4800 steps. Fractions truncate toward zero.
        /// </summary>
        public static int ConvertMicrometersToMicroSteps(int microMeters)
        {
            return (int)((long)MICROSTEPS_PER_MM * (long)microMeters / 1000L);
        }

        /// <summary>
        /// Z scale. 36428 steps → 1000 µm; 400708 → 11000.
        /// </summary>
        public static int ConvertZMicroStepsToMicrometers(int microSteps)
        {
            return (int)(1000L * (long)microSteps / (long)Z_MICROSTEPS_PER_MM);
        }

        /// <summary>
        /// Example: 11000 µm → 36428 × 11000 / 1000 = 400708 steps.
        /// </summary>
        public static int ConvertZMicrometersToMicroSteps(int microMeters)
        {
            return (int)((long)Z_MICROSTEPS_PER_MM * (long)microMeters / 1000L);
        }

        /// <summary>
        /// Truncates twice: to whole micrometers, then to whole steps. Example: 1.2345 mm → 1234 µm
        /// → 3948 steps.
        /// </summary>
        public bool MoveXStageToAbsolutePositionMillimeters(float milliMeters)
        {
            int microSteps = ConvertMicrometersToMicroSteps((int)(milliMeters * 1000.0f));
            return MoveXStageToAbsolutePositionMicroSteps(microSteps);
        }

        public bool MoveYStageToAbsolutePositionMillimeters(float milliMeters)
        {
            int microSteps = ConvertMicrometersToMicroSteps((int)(milliMeters * 1000.0f));
            return MoveYStageToAbsolutePositionMicroSteps(microSteps);
        }

        /// <summary>
        /// Example: 11.0 mm → 11000 µm → 400708 steps. The absolute Z move then sends -400708.
        /// </summary>
        public bool MoveZStageToAbsolutePositionMillimeters(float milliMeters)
        {
            int microSteps = ConvertZMicrometersToMicroSteps((int)(milliMeters * 1000.0f));
            return MoveZStageToAbsolutePositionMicroSteps(microSteps);
        }

        /// <summary>
        /// Offset from X's microplate home. Example: 2.5 mm → 2500 µm → 8000 steps + 19200 = 27200
        /// absolute.
        /// </summary>
        public bool MoveXStageRelativeToMicroplateHomeMillimeters(float milliMeters)
        {
            int microSteps = ConvertMicrometersToMicroSteps((int)(milliMeters * 1000.0f));
            microSteps += X_MICROPLATE_HOME_MICROSTEPS;
            return MoveXStageToAbsolutePositionMicroSteps(microSteps);
        }

        /// <summary>
        /// Example: 2.5 mm → 8000 steps + -266074 = -258074 absolute.
        /// </summary>
        public bool MoveYStageRelativeToMicroplateHomeMillimeters(float milliMeters)
        {
            int microSteps = ConvertMicrometersToMicroSteps((int)(milliMeters * 1000.0f));
            microSteps += Y_MICROPLATE_HOME_MICROSTEPS;
            return MoveYStageToAbsolutePositionMicroSteps(microSteps);
        }

        /// <summary>
        /// Sends an absolute MVP. It returns once the reply verifies, not when motion ends;
        /// IsXStageMoving reports that.
        /// </summary>
        public bool MoveXStageToAbsolutePositionMicroSteps(int microSteps)
        {
            byte address = DEFAULT_ADDRESS;
            byte command = TMCL.Commands.MVP;
            byte type = TMCL.PositioningType.ABSOLUTE;
            byte aMotor = X_MOTOR;
            int value = microSteps;
            TmclReplyMessage tempTmclReplyMessage = null;

            bool returnValue = SendCmd(address, command, type, aMotor, value, ref tempTmclReplyMessage);

            return returnValue;
        }

        /// <summary>
        /// Absolute MVP for Y, with the same return behaviour as the X move.
        /// </summary>
        public bool MoveYStageToAbsolutePositionMicroSteps(int microSteps)
        {
            byte address = DEFAULT_ADDRESS;
            byte command = TMCL.Commands.MVP;
            byte type = TMCL.PositioningType.ABSOLUTE;
            byte aMotor = Y_MOTOR;
            int value = microSteps;
            TmclReplyMessage tempTmclReplyMessage = null;

            bool returnValue = SendCmd(address, command, type, aMotor, value, ref tempTmclReplyMessage);

            return returnValue;
        }

        /// <summary>
        /// Negated before sending, the inverse of the negation in GetAbsoluteZPositionMicroSteps.
        /// </summary>
        public bool MoveZStageToAbsolutePositionMicroSteps(int microSteps)
        {
            microSteps = microSteps * -1;

            byte address = DEFAULT_ADDRESS;
            byte command = TMCL.Commands.MVP;
            byte type = TMCL.PositioningType.ABSOLUTE;
            byte aMotor = Z_MOTOR;
            int value = microSteps;
            TmclReplyMessage tempTmclReplyMessage = null;

            bool returnValue = SendCmd(address, command, type, aMotor, value, ref tempTmclReplyMessage);

            return returnValue;
        }

        /// <summary>
        /// Relative MVP for X. The value is an offset from wherever the controller currently is.
        /// </summary>
        public bool MoveXStageToRelativePositionMicroSteps(int microSteps)
        {
            byte address = DEFAULT_ADDRESS;
            byte command = TMCL.Commands.MVP;
            byte type = TMCL.PositioningType.RELATIVE;
            byte aMotor = X_MOTOR;
            int value = microSteps;
            TmclReplyMessage tempTmclReplyMessage = null;

            bool returnValue = SendCmd(address, command, type, aMotor, value, ref tempTmclReplyMessage);

            return returnValue;
        }

        /// <summary>
        /// Relative MVP for Y.
        /// </summary>
        public bool MoveYStageToRelativePositionMicroSteps(int microSteps)
        {
            byte address = DEFAULT_ADDRESS;
            byte command = TMCL.Commands.MVP;
            byte type = TMCL.PositioningType.RELATIVE;
            byte aMotor = Y_MOTOR;
            int value = microSteps;
            TmclReplyMessage tempTmclReplyMessage = null;

            bool returnValue = SendCmd(address, command, type, aMotor, value, ref tempTmclReplyMessage);

            return returnValue;
        }

        /// <summary>
        /// Like the absolute Z move, the relative Z move negates the step count, so its direction
        /// matches the sign that GetAbsoluteZPositionMicroSteps reads back.
        /// </summary>
        public bool MoveZStageToRelativePositionMicroSteps(int microSteps)
        {
            microSteps = microSteps * -1;

            byte address = DEFAULT_ADDRESS;
            byte command = TMCL.Commands.MVP;
            byte type = TMCL.PositioningType.RELATIVE;
            byte aMotor = Z_MOTOR;
            int value = microSteps;
            TmclReplyMessage tempTmclReplyMessage = null;

            bool returnValue = SendCmd(address, command, type, aMotor, value, ref tempTmclReplyMessage);

            return returnValue;
        }

        /// <summary>
        /// Same truncation as the absolute millimeter moves. Example: -0.5 mm → -500 µm → -1600
        /// steps.
        /// </summary>
        public bool MoveXStageToRelativePositionMilliMeters(float milliMeters)
        {
            int microMeters = (int)(milliMeters * 1000.0f);
            int microSteps = ConvertMicrometersToMicroSteps(microMeters);

            Trace.WriteLine(string.Format("MoveXStageToRelativePositionMilliMeters(): milliMeters = {0}, microSteps = {1}", milliMeters, microSteps));

            return MoveXStageToRelativePositionMicroSteps(microSteps);
        }

        public bool MoveYStageToRelativePositionMilliMeters(float milliMeters)
        {
            int microMeters = (int)(milliMeters * 1000.0f);
            int microSteps = ConvertMicrometersToMicroSteps(microMeters);

            Trace.WriteLine(string.Format("MoveXStageToRelativePositionMilliMeters(): milliMeters = {0}, microSteps = {1}", milliMeters, microSteps));

            return MoveYStageToRelativePositionMicroSteps(microSteps);
        }

        /// <summary>
        /// Converts with the Z scale. The relative Z step method then flips the sign.
        /// </summary>
        public bool MoveZStageToRelativePositionMilliMeters(float milliMeters)
        {
            int microMeters = (int)(milliMeters * 1000.0f);
            int microSteps = ConvertZMicrometersToMicroSteps(microMeters);

            return MoveZStageToRelativePositionMicroSteps(microSteps);
        }

        /// <summary>
        /// Reads the axis's actual velocity with GAP. Returns true only when the query verifies and
        /// the reported velocity is zero.
        /// </summary>
        private bool ReachedAxisPosition(byte motor)
        {
            // Any byte other than the three motor indices throws ArgumentException before anything
            // is sent.
            if ((motor != X_MOTOR) && (motor != Y_MOTOR) && (motor != Z_MOTOR))
            {
                string message = string.Format("Unrecognized motor ID: {0}, must be {1} or {2}.", motor, X_MOTOR, Y_MOTOR);
                throw new ArgumentException(message, "motor");
            }

            bool returnValue = false;

            byte address = DEFAULT_ADDRESS;
            byte command = TMCL.Commands.GAP;
            byte type = TMCL.APActualVelocity;
            byte aMotor = motor;
            int value = 0;

            TmclReplyMessage tempTmclReplyMessage = null;

            if (SendCmd(address, command, type, aMotor, value, ref tempTmclReplyMessage))
            {
                // An actual velocity of 0 is read as position reached.
                if (0 == tempTmclReplyMessage.Value)
                {
                    returnValue = true;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Encodes one frame, exchanges it under the lock, and builds a TmclReplyMessage from the
        /// reply. Returns false for a null or closed port, a timeout, a mismatched command number
        /// or a bad checksum. When false is returned before sending, tmclReplyMessage keeps the
        /// caller's value, which is null at every call site. Callers must therefore check the
        /// result before reading Value.
        /// </summary>
        private bool SendCmd(
                        byte address,
                        byte command,
                        byte type,
                        byte motor,
                        int value,
                        ref TmclReplyMessage tmclReplyMessage)
        {
            if (null == m_trinamicComPort)
            {
                return false;
            }

            if (!m_trinamicComPort.IsOpen)
            {
                return false;
            }

            // Frame layout: address, command, type, motor, 32-bit value, then a checksum byte.
            byte[] msgSent = new byte[TMCL.BYTES_PER_SEND_MESSAGE];
            msgSent[0] = address;
            msgSent[1] = command;
            msgSent[2] = type;
            msgSent[3] = motor;
            // Value is written most significant byte first. Example: 450 = 0x1C2 → bytes 0x00 0x00
            // 0x01 0xC2. Negative values carry their two's-complement bytes.
            msgSent[4] = (byte)(value >> 24);
            msgSent[5] = (byte)(value >> 16);
            msgSent[6] = (byte)(value >> 8);
            msgSent[7] = (byte)(value & 0xFF);
            // Checksum is the byte sum of the first eight bytes. Byte addition wraps, so it is the
            // sum modulo 256.
            msgSent[8] = 0; // checksum
            for (int i = 0; i < 8; ++i)
            {
                msgSent[8] += msgSent[i];
            }

            try
            {
                // The lock covers the send/receive and the reply checks together, so each reply is
                // paired with its own request.
                lock (m_sendCmdLockObj)
                {
                    //
                    // Send request and receive reply
                    //
                    byte[] reply = m_trinamicComPort.Send(msgSent, msgSent.Length);

                    //
                    // Create a structure for the reply message
                    //
                    tmclReplyMessage = new TmclReplyMessage(reply);

                    //
                    // Perform verfications: command number is the same and checksum is fine
                    //
                    bool success = true;
                    // The reply is still assigned to tmclReplyMessage when these checks fail. Only
                    // the returned flag tells the caller to distrust it.
                    if (tmclReplyMessage.CommandNumber != command)
                    {
                        Trace.WriteLine("ERROR: Command codes don't match!!!");
                        success = false;
                    }

                    if (!tmclReplyMessage.ChecksumResult)
                    {
                        success = false;
                    }
                    //
                    // Return results
                    //
                    return success;
                }

            }

            catch (TimeoutException tex)
            {
                // Only TimeoutException is caught and traced. Other exceptions from Send or from
                // the reply constructor reach the caller.
                string errorMsg = string.Format("Exception in writing to Trinamic board!  Msg = {0}.", tex.Message);
                Trace.WriteLine(errorMsg);
            }

            // Reached only after a timeout.
            return false;
        }
    }
}
