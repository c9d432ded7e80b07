/*
 * Opens and closes the bank's wage manager page and paints its toggle buttons to match the current
 * settings. Opening sets the URL to "/wages", runs the load and refresh steps, and shows the page
 * only after they finish. Closing hides the page, brings the bank settings modal back and sets the
 * URL to "/settings". RefreshToggleButtonStates reads six flag properties plus _autoPayAll and
 * sets each toggle's background color, label text and label color.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.Injection;
using System.Runtime.CompilerServices;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
         /// <summary>
         /// Runs the loads (settings, then employee upgrades) and the refreshes (toggles, eligible
         /// accounts, display) before the page becomes visible.
         /// </summary>
         [HideFromIl2Cpp]
        private void OnWageManagerClicked()
        {
            // The URL changes before any loading, so the address already reads "/wages" while the
            // page is being filled.
            UpdateUrl("/wages");

            LoadWageSettings();
            RefreshToggleButtonStates();
            LoadEmployeeUpgrades();
            RefreshWageEligibleAccounts();
            RefreshWageManagerDisplay();
            // Activating last means the page is never shown holding stale values from an earlier
            // visit.
            _wageManagerPage.SetActive(true);
            
        }
        
         /// <summary>
         /// Repaints every toggle from current state and can be called again at any time. Each
         /// image and label is checked for null on its own, so a missing one skips only that part.
         /// An ON toggle gets a dark tinted background and a bright label in the same hue. An OFF
         /// toggle gets bgGray and BankTheme.TextDim.
         /// </summary>
         [HideFromIl2Cpp]
        private void RefreshToggleButtonStates()
        {
            UnityEngine.Color redOff = new UnityEngine.Color(0.95f, 0.30f, 0.30f);      
            UnityEngine.Color bgRedOff = new UnityEngine.Color(0.35f, 0.10f, 0.10f, 1f);
            UnityEngine.Color bgGreen = new UnityEngine.Color(0.10f, 0.25f, 0.10f, 1f);
            UnityEngine.Color greenOn = new UnityEngine.Color(0.30f, 0.69f, 0.31f);
            UnityEngine.Color orangeOn = new UnityEngine.Color(0.90f, 0.55f, 0.30f);
            UnityEngine.Color bgOrange = new UnityEngine.Color(0.30f, 0.18f, 0.10f, 1f);
            UnityEngine.Color blueOn = new UnityEngine.Color(0.40f, 0.80f, 0.95f);
            UnityEngine.Color bgBlue = new UnityEngine.Color(0.12f, 0.25f, 0.35f, 1f);
            UnityEngine.Color purpleOn = new UnityEngine.Color(0.70f, 0.50f, 0.85f);
            UnityEngine.Color bgPurple = new UnityEngine.Color(0.23f, 0.16f, 0.28f, 1f);
            UnityEngine.Color goldOn = new UnityEngine.Color(0.95f, 0.85f, 0.35f);
            UnityEngine.Color bgGold = new UnityEngine.Color(0.32f, 0.28f, 0.12f, 1f);
            UnityEngine.Color tealOn = new UnityEngine.Color(0.40f, 0.90f, 0.70f);
            UnityEngine.Color bgTeal = new UnityEngine.Color(0.13f, 0.30f, 0.23f, 1f);
            UnityEngine.Color bgGray = new UnityEngine.Color(0.12f, 0.12f, 0.15f, 1f);

            // The master AI toggle breaks the gray-off pattern: when disabled it shows a red
            // background and red label, and its text reads ENABLED or DISABLED rather than ON or
            // OFF.
            if (_masterAiBtnImg != null)
                _masterAiBtnImg.color = EmployeeAIEnabled ? bgGreen : bgRedOff;
            if (_masterAiBtnLabel != null)
            {
                _masterAiBtnLabel.text = EmployeeAIEnabled ? "EMPLOYEE AI SYSTEMS: ENABLED" : "EMPLOYEE AI SYSTEMS: DISABLED";
                _masterAiBtnLabel.color = EmployeeAIEnabled ? greenOn : redOff;
            }

            if (_bedBtnImg != null)
                _bedBtnImg.color = BedDisablerEnabled ? bgOrange : bgGray;
            if (_bedBtnLabel != null)
            {
                _bedBtnLabel.text = BedDisablerEnabled ? "No Bed: ON" : "No Bed: OFF";
                _bedBtnLabel.color = BedDisablerEnabled ? orangeOn : BankTheme.TextDim;
            }

            if (_w247BtnImg != null)
                _w247BtnImg.color = Work247Enabled ? bgBlue : bgGray;
            if (_w247BtnLabel != null)
            {
                _w247BtnLabel.text = Work247Enabled ? "Work 24/7: ON" : "Work 24/7: OFF";
                _w247BtnLabel.color = Work247Enabled ? blueOn : BankTheme.TextDim;
            }

            if (_colBtnImg != null)
                _colBtnImg.color = FixCollisionsEnabled ? bgPurple : bgGray;
            if (_colBtnLabel != null)
            {
                _colBtnLabel.text = FixCollisionsEnabled ? "Collisions: ON" : "Collisions: OFF";
                _colBtnLabel.color = FixCollisionsEnabled ? purpleOn : BankTheme.TextDim;
            }

            if (_unstuckBtnImg != null)
                _unstuckBtnImg.color = StuckRecoveryEnabled ? bgGold : bgGray;
            if (_unstuckBtnLabel != null)
            {
                _unstuckBtnLabel.text = StuckRecoveryEnabled ? "Unstuck: ON" : "Unstuck: OFF";
                _unstuckBtnLabel.color = StuckRecoveryEnabled ? goldOn : BankTheme.TextDim;
            }

            if (_smartBtnImg != null)
                _smartBtnImg.color = SmartPathfindingEnabled ? bgTeal : bgGray;
            if (_smartBtnLabel != null)
            {
                _smartBtnLabel.text = SmartPathfindingEnabled ? "Smart AI: ON" : "Smart AI: OFF";
                _smartBtnLabel.color = SmartPathfindingEnabled ? tealOn : BankTheme.TextDim;
            }
            
            
            // Auto-pay has its own palette. The three-argument Color constructor gives alpha 1.
            // The OFF background is an inline gray, slightly lighter than bgGray, so it does not
            // exactly match the other OFF buttons.
            UnityEngine.Color bgAutoPayOn  = new UnityEngine.Color(0.20f, 0.45f, 0.22f);
            UnityEngine.Color autoPayOn    = new UnityEngine.Color(0.45f, 0.85f, 0.47f);
            if (_autoPayBtnImg != null)
                _autoPayBtnImg.color = _autoPayAll ? bgAutoPayOn : new UnityEngine.Color(0.15f, 0.15f, 0.18f, 1f);
            if (_autoPayBtnLabel != null)
            {
                _autoPayBtnLabel.text  = _autoPayAll ? "Auto-Pay: ON" : "Auto-Pay: OFF";
                _autoPayBtnLabel.color = _autoPayAll ? autoPayOn : BankTheme.TextDim;
            }
        }
        
         /// <summary>
         /// Reverses the opening path: hides the page, reactivates the settings modal and restores
         /// the "/settings" URL.
         /// </summary>
         [HideFromIl2Cpp]
        private void OnWageManagerClose()
        {
            _wageManagerPage.SetActive(false);
            _bankSettingsModal.SetActive(true);
            UpdateUrl("/settings");
        }
        
    }
}
