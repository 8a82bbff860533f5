using Intel.CFC.Plugin;
using System;
using System.Threading;
using System.Runtime.InteropServices;
using UltrasonicJoin_Tx;


namespace UltrasonicJoinPlugin
{
    /// <summary>
    /// Hub plugin that runs Program_Tx.Play_Loop on a background thread between Load and UnLoad.
    /// </summary>
    public class UltrasonicJoinPlugin : CFCPlugin
    {
        #region Class Variables
        private Thread Ultrasonic_Join_Plugin_Thread;
        private PluginInfo pluginDetails = new PluginInfo();
        #endregion

        #region Constructor
        public UltrasonicJoinPlugin()
        {
            //initialize plugin info
            pluginDetails.Name = "Ultrasonic Join Plugin Hub";
            // Keep this constant, because it identifies the plugin across loads.
            pluginDetails.Id = new Guid("B34C76F1-66D1-4E34-AFF0-D7372FE2F7A3");
            pluginDetails.Description = "PC Ultrasound Radio Software - Unite Auto Connect";
            pluginDetails.Copyright = "Copyright (C) 2017 Intel Corporation - All Rights Reserved";
            pluginDetails.Company = "Intel Corporation";
        }

        #endregion
        #region CFC Plugin inherited methods overide
        public override string GetHubText()
        {
            return "UltrasonicJoinPlugin";
        }

        /// <summary>
        /// Receives the plugin information.
        /// </summary>
        /// <returns>Plugin information</returns>
        public override PluginInfo GetPluginInfo()
        {
            return pluginDetails;
        }

        /// <summary>
        /// Returns a plugin UI element.
        /// </summary>
        public override PluginUI GetUI(UserEventArgs e)
        {
            // No UI; the plugin offers nothing for users to interact with.
            return null;
        }

        /// <summary>
        /// This function will be called by the HUB to allow the plugin perform its load functionality.
        /// </summary>
        public override void Load()
        {
            // Play_Loop does not read its arguments, so this only fills the parameter.
            string[] args = { " " };
            // Play_Loop blocks, so it gets its own thread. If the thread is aborted, Play_b is
            // cleared.
            Ultrasonic_Join_Plugin_Thread = new Thread(() =>
            {
                try
                {
                    Program_Tx.Play_Loop(args);
                }
                catch (ThreadAbortException) { Program_Tx.Stop_Loop(); };
            });
            // Background, so this thread alone does not keep the host process running.
            Ultrasonic_Join_Plugin_Thread.IsBackground = true;
            Ultrasonic_Join_Plugin_Thread.Start();
        } 

        /// <summary>
        /// This function will be called by the HUB if the user interacts with a
        /// UI element provided by the plugin.
        /// </summary>
        public override void UIElementEvent(UIEventArgs e)
        {
            //no ui elements
        }

        /// <summary>
        /// This function will be called by the HUB to allow the plugin
        /// perform its unload functionality.
        /// </summary>
        public override void UnLoad()
        {
            // Clears the flag, then waits. Join returns once Play_Loop has faded out and released
            // the device and file.
            Program_Tx.Stop_Loop();
            Ultrasonic_Join_Plugin_Thread.Join();
        }

        /// <summary>
        /// This function will be called by the HUB if a user connected.
        /// </summary>
        public override void UserConnected(UserEventArgs e)
        {
            //no special functionality needed
        }

        /// <summary>
        /// This function will be called by the HUB if a user disconnected.
        /// </summary>
        public override void UserDisconnected(UserEventArgs e)
        {
            //no special functionality needed
        }

        /// <summary>
        /// This function will be called by the HUB if a user ended presentation.
        /// </summary>
        public override void UserPresentationEnd(UserEventArgs e)
        {
            //no special functionality needed
        }

        /// <summary>
        /// This function will be called by the HUB if a user started presentation.
        /// </summary>
        public override void UserPresentationStart(UserEventArgs e)
        {
            //no special functionality needed
        }
        #endregion

    }
}
