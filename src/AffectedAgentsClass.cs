/*
 * Holds the state shared between hits and ticks, plus the logging helpers. OnAgentHit adds
 * AgentEffectsMagnitudesAndDurations records to the static affectedAgents list. The submodule's
 * OnApplicationTick reads every record on each tick, keeps the effect in force until its end time,
 * then undoes it and removes the record. ExceptionHandlingAndLogging shows messages in the game's
 * message feed and can fill in an optional value through a text variable. For exceptions it also
 * writes the text, with a timestamp, to a file in the module folder.
 */
using System;
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.DotNet;
using TaleWorlds.ObjectSystem;
using System.Runtime.CompilerServices;

namespace ArcaneMagic
{
    public static class AffectedAgentsClass
    {
        /// <summary>
        /// There is one list for the whole process, not one per mission. OnApplicationTick clears
        /// it whenever no game, mission or scene is present, so records left behind by a finished
        /// mission are dropped rather than applied.
        /// </summary>
        public static List<AgentEffectsMagnitudesAndDurations> affectedAgents = new List<AgentEffectsMagnitudesAndDurations>();
    }

    /// <summary>
    /// OnAgentHit sets exactly one effect flag on each record it creates, together with that
    /// effect's end time. The particle data fields stay null until the tick first sees the effect
    /// active.
    /// </summary>
    public class AgentEffectsMagnitudesAndDurations
    {
        //Agent Info
        public Agent attacker {get; set;}
        public Agent agent {get; set;}

        //On Fire Variables
        public bool isOnFire {get; set;}
        public float fireDPS {get; set;}
        public float damageDelivered {get; set;}
        /// <summary>
        /// The duration is stored next to the end time because the tick computes fire damage from
        /// this duration and fireDPS, not from the time that actually passed.
        /// </summary>
        public float fireDurationInSeconds {get; set;}
        public MissionTime fireStartTime {get; set;}
        public MissionTime fireEndTime {get; set;}
        public ParticleEffects.BuffParticleData fireBuffParticleData {get; set;}

        //Slowed Variables
        public bool isSlowed {get; set;}
        /// <summary>
        /// This value is passed unchanged to SetMaximumSpeedLimit on every tick while the slow
        /// lasts.
        /// </summary>
        public float slowedToMultiplier {get; set;}
        public MissionTime slowedEndTime {get; set;}
        public ParticleEffects.BuffParticleData slowedBuffParticleData {get; set;}

        //Webbed Variables
        public bool isWebbed {get; set;}
        public MissionTime webbedEndTime {get; set;}
        public ParticleEffects.BuffParticleData webbedBuffParticleData {get; set;}

        //Charmed Variables
        public bool isCharmed {get; set;}
        /// <summary>
        /// This is the team restored when the charm ends. Until then, charmedNewTeam (the
        /// attacker's team at hit time) is applied on every tick.
        /// </summary>
        public Team charmedOriginalTeam {get; set;}
        public Team charmedNewTeam {get; set;}
        public MissionTime charmEndTime {get; set;}
        public ParticleEffects.BuffParticleData charmedBuffParticleData {get; set;}

        //Retreating Variables
        public bool isRetreating {get; set;}
        public ParticleEffects.BuffParticleData fearBuffParticleData {get; set;}
        public MissionTime retreatingEndTime {get; set;}
        
    }
    internal class ExceptionHandlingAndLogging
    {
        //MyDateTime class that includes GetLocalTime function that uses by default "en-US" culture
        public static class MyDateTime
        {
            /// <summary>
            /// Formats the current local time with the given culture and puts the culture name in
            /// front, e.g. "en-US: " followed by the date text. An unknown culture name makes the
            /// CultureInfo constructor throw.
            /// </summary>
            public static string GetLocalTime(string regionName = "en-US")
            {
                DateTime dateTime = DateTime.Now;
                System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo(regionName);
                
                return regionName + ": " + dateTime.ToString(culture);                
            }            
        }

        //Dump dumps the error message to a file
        public static void Dump(string content, string fileName)
        {
            //Creating path
            var errorLogFile = System.IO.Path.Combine(TaleWorlds.Library.BasePath.Name, "Modules", ArcaneMagicSubModule.ModNamePath, fileName);
            // The current console writer is saved so it can be restored after Console.Out is
            // pointed at the file.
            System.IO.TextWriter console = Console.Out;
            System.IO.FileStream fileStream;
            System.IO.StreamWriter streamWriter;
            
            try
            {
                // FileMode.Create truncates an existing file, so each call replaces the previous
                // dump instead of appending to it.
                fileStream = new System.IO.FileStream(errorLogFile, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                streamWriter = new System.IO.StreamWriter(fileStream);
            }
            catch (Exception e)
            {
                //Exception occured while opening file
                Console.WriteLine("Cannot open " + errorLogFile + " for writing");
                Console.WriteLine(e.Message);                
                // If the file can't be opened, only the console gets the error and nothing is
                // written.
                return;
            }
            // While Console.Out is redirected, the two WriteLine calls below put the timestamp and
            // then the content into the file.
            Console.SetOut(streamWriter);            
            Console.WriteLine(MyDateTime.GetLocalTime());            
            Console.WriteLine(content);           
            //Close the resources (after closing the resources Console will not be redirected anymore)
            Console.SetOut(console);
            streamWriter.Close();
            fileStream.Close();
            // This line runs after the writer is restored, so it reaches the original console, not
            // the file.
            Console.WriteLine("Done");
        } 

        public static void SetTextVariable(string value)
        {
            // Sets the "ArcaneMagic_VALUE" variable, the same name the display helpers use for
            // their placeholder.
            MBTextManager.SetTextVariable(ArcaneMagicSubModule.ModName + "_VALUE", value, false);
        }

        /// <summary>
        /// Shows the message with the exception text (or "null") in white. It also dumps the same
        /// text to Exception.txt, overwriting the previous dump.
        /// </summary>
        public static void DisplayInGameConsole(string message, System.Exception ex)
        {
            string output = ArcaneMagicSubModule.ModName + ": " + message + ". Exception: " +  (ex != null ? ex.ToString() : "null");
                
            InformationManager.DisplayMessage(new InformationMessage(output, Color.White));
            Dump(output, "Exception.txt");
        }

        public static void DisplayInGameConsole(string message, Color color, string value = "")
        {
            string output = ArcaneMagicSubModule.ModName + ": " + message;

            // Only a non-empty value adds the placeholder. When TextObject.ToString runs, it
            // resolves the placeholder to the value set just before.
            if (value != "")
            {
                MBTextManager.SetTextVariable(ArcaneMagicSubModule.ModName + "_" + "VALUE", value, false);
                output += "{" + ArcaneMagicSubModule.ModName + "_" + "VALUE" + "}";
            }

            TextObject textObject = new TextObject(output, null);

            InformationManager.DisplayMessage(new InformationMessage(textObject.ToString(), color));
        }
        public static void DisplayInGameConsoleUserGetItem(string itemName)
        {
            // The item name goes in as the value, so it is appended after the localization id text
            // in the shown message.
            DisplayInGameConsole("{=" + ArcaneMagicSubModule.ModName + "_strAddADItem}", itemName);
        }

        public static void DisplayInGameConsole(string message, string value = "")
        {
            string output = ArcaneMagicSubModule.ModName + ": " + message;

            if (value != "")
            {
                MBTextManager.SetTextVariable(ArcaneMagicSubModule.ModName + "_" + "VALUE", value, false);
                output += "{" + ArcaneMagicSubModule.ModName + "_" + "VALUE" + "}";
            }

            TextObject textObject = new TextObject(output, null);

            // Works the same as the colour overload but passes no colour to InformationMessage.
            InformationManager.DisplayMessage(new InformationMessage(textObject.ToString()));
        }
    }
}
