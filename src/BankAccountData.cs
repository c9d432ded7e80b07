/*
 * Serializable record of one bank account: username, password hash, nickname, creation text,
 * two-factor flag, PIN and threshold (default 1000), plus a credit score.
 */
using System;
using UnityEngine;
using MelonLoader;

namespace DradeNor
{
    /// <summary>
    /// Data structure for bank account information
    /// </summary>
    [Serializable]
    public class BankAccountData
    {
        public string Username = "";
        public string PassHash = "";
        public string AccountNickname = "My Account";
        public string Created = "";
        public bool TwoFactorEnabled = false;
        public string TwoFactorPIN = "";
        public float TwoFactorThreshold = 1000f;
        public int CreditScore;
    }
}
