using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using Il2CppScheduleOne.NPCs.Actions;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Quests;
using MelonLoader;
using UnityEngine;
using System;
using System.Linq;

namespace DradeNor
{
    /// <summary>
    /// Exposes signing fee and daily wage calculations for the employee type selected at the fixer.
    /// </summary>
    public static class EmployeeHiringIntegration
    {
        public static void Initialize()
        {
            DabLogger.Info(DabLogger.LogModule.SHOP, "Employee & NPC Purchase Integration initialized");
        }

        /// <summary>
        /// Calculates the signing fee for a given employee type from the game's prefab data.
        /// Returns the total fee (base signing fee + fixer surcharge if applicable).
        /// </summary>
        public static float GetSigningFee(DialogueController_Fixer fixer)
        {
            // Returns -1 when the manager, the prefab or the read is unavailable. Callers must
            // treat a negative value as "unknown" rather than as a price.
            try
            {
                EEmployeeType type = fixer.selectedEmployeeType;
                EmployeeManager manager = NetworkSingleton<EmployeeManager>.Instance;
                if (manager == null) return -1f;

                Employee prefab = manager.GetEmployeePrefab(type);
                if (prefab == null) return -1f;

                float baseFee = prefab.SigningFee;
                float bonus = 0f;
                // If the surcharge lookup fails, only the base fee is returned, with no error
                // reported.
                try { bonus = Fixer.GetAdditionalSigningFee(); } catch { }
                return baseFee + bonus;
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.SHOP, $"Could not read signing fee: {ex.Message}");
                return -1f;
            }
        }

        /// <summary>
        /// Returns the daily wage for a given employee type.
        /// </summary>
        public static float GetDailyWage(DialogueController_Fixer fixer)
        {
            // Unlike GetSigningFee, any failure here returns 0. A zero wage therefore cannot be
            // told apart from an unavailable one.
            try
            {
                EEmployeeType type = fixer.selectedEmployeeType;
                EmployeeManager manager = NetworkSingleton<EmployeeManager>.Instance;
                if (manager == null) return 0f;

                return manager.GetEmployeePrefab(type)?.DailyWage ?? 0f;
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// Returns a human-readable name for the currently selected employee type.
        /// </summary>
        public static string GetEmployeeTypeName(DialogueController_Fixer fixer)
        {
            try
            {
                EEmployeeType type = fixer.selectedEmployeeType;
                // Returns the raw enum member name, with no spacing or localisation.
                return type.ToString();
            }
            catch
            {
                return "Employee";
            }
        }
    }
}
