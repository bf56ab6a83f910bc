/*
 * Declares the shared enums: blackjack outcomes, the EffectTrigger kinds that the Harmony patches
 * fire, and where on the body an effect is placed. Every member has an explicit value, so
 * reordering the declarations doesn't change their numbers.
 */
using Reptile;
using UnityEngine;

namespace BRCGambling
{
    // Blackjack result types
    public enum BlackjackResult
    {
        None = 0,
        PlayerWin = 1,
        DealerWin = 2,
        Push = 3,
        PlayerBlackjack = 4,
        PlayerBust = 5,
        DealerBust = 6
    }

    // Effect trigger types
    public enum EffectTrigger
    {
        Looping = 0,
        OnSpray = 1,
        OnSprayAttempt = 2,
        OnJump = 3,
        OnLand = 4,
        OnWallPlant = 5,
        OnBoostTrick = 6,
        OnSlide = 7,
        OnGraceEnd = 8,
        OnGraceStart = 9,
        OnGraceStartLooping = 10,
        OnDeath = 11,
        OnEmote = 12,
        OnGrind = 13,
        OnGrindLooping = 14,
        OnManual = 15,
        OnBoost = 16,
        OnBoostLooping = 17,
        OnComboBank = 18
    }

    public enum EffectPosition
    {
        Feet = 0,
        Torso = 1,
        AboveHead = 2
    }
}
