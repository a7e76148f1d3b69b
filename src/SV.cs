using System;
namespace SWModules
{
    /// <summary>
    /// Static state shared by all modules. It has no locking, so each property read or write stands
    /// on its own.
    /// </summary>
    public struct SV
    {
        public static CPFStates CurrentState { get; set; }
        public static CPFStates PastState { get; set; }
        public static CPFStates NextState { get; set; }

        public static Boolean RunPVPID { get; set; }
        public static Boolean SurfaceOpsGo { get; set; }  // go = true and go = false force the mooring flow into metric NC mode for surface ops
        public static Boolean RecoveryMode { get; set; }

    
        //likely to be used to rundown the sequence of repeats 
        /// this denote the profile repeated cycles
        public static Int32 ProfileNum { get; set; }
        public static Int32 MaxProfiles { get; set; }
     
        /// Pressure variables
        public static Double Pressure { get; set; }
        public static DateTime PressureTimeStamp { get; set; }  // this is computer time @ which pressure was last read likely from CTD
        public static Int32 PressureTableNum { get; set; }
   
        public static Boolean CheckStuckPressure { get; set; }
        public static Boolean DoStateEntry { get; set; }
       
        /// <summary>
        /// Bellows limits
        /// </summary>
        public static Boolean BellowsAtUpperLimit { get; set; }
        public static Boolean BellowsAtLowerLimit { get; set; }

        /// <summary>
        /// FTP session variables
        /// </summary>
        public static Boolean UploadEngrFile { get; set; }
        public static Boolean UploadLastEngrFile { get; set; }

        /// <summary>
        /// Sampling
        /// </summary>
        public static Boolean InCPMode { get; set; }

        public static Boolean SamplePH { get; set; }
        public static Boolean SampleN3 { get; set; }
        public static Boolean SamplePHandN3 { get; set; }

        public static Boolean MissionTimedOut { get; set; }
        public static TimeSpan MissionTimeoutTS { get; set; }
        public static Boolean ForceRecoveryMode { get; set; }

        public static Double PVSetPoint { get; set; }
        public static Double canPressure { get; set; }
        public static Double canHumidity { get; set; }

        static SV()
        {
            RunPVPID = false;
            SurfaceOpsGo = false;
            // Starts in recovery mode until something else changes it.
            RecoveryMode = true;
            // -1 means no profile has started yet.
            ProfileNum = -1;
            MaxProfiles = 1;
            Pressure = Double.NaN;
            PressureTimeStamp = new DateTime();
            PressureTableNum = -1;
            CheckStuckPressure = false;
            DoStateEntry = true;
            BellowsAtUpperLimit = false;
            BellowsAtLowerLimit = false;
            UploadEngrFile = false;
            UploadLastEngrFile = false;
            InCPMode = false;
            SamplePH = false;
            SampleN3 = false;
            SamplePHandN3 = false;
            MissionTimedOut = false;
            ForceRecoveryMode = false;
            FailedInitialization = false;
        }

        public static Boolean FailedInitialization { get; set; }
        public static DateTime MissionStartTime { get; set; }
        public static double CtdSamplePeriod { get; set; }
    }
}
