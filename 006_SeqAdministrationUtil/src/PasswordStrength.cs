/*
 * Flags passwords that may be very weak: fewer than eight characters after trimming, or a low
 * score from raising length to a power together with fewer than eleven distinct characters.
 */
using System;
using System.Linq;

namespace Seq.Administration.Util;

public static class PasswordStrength
{
    public static bool MayBeVeryWeak(string password)
    {
        if (password == null) throw new ArgumentNullException(nameof(password));

        var content = password.Trim();
        if (content.Trim().Length < 8)
            return true;

        var charsets = SumCharacterClassSizes(content);
        // The score is the length raised to the summed class sizes; 9 characters with a class
        // score of 37 give 9^37, about 1E35, which is below the 1E51 cutoff.
        var entropy = Math.Pow(content.Length, charsets);
        var veryWeakEntropy = entropy < 1E51;
        var uniquelyRandom = content.Distinct().Count() >= 11;

        return veryWeakEntropy && !uniquelyRandom;
    }

    static int SumCharacterClassSizes(string content)
    {
        var classes = new[]
        {
            "eritn",
            "ERITN",
            "123456789",
            "@#%^&*()",
            "bcdfghjklmopquvwxyz",
            "BCDFGHJKLMOPQUVWXYZ",
            " ,./;'[]-=`",
            "<>?:\"{}_+~"
        };

        // Any character outside all eight classes adds a flat 8, and each class that appears adds
        // its size capped at 15.
        var messBonus = content.Any(ch => classes.All(cls => !cls.Contains(ch))) ? 8 : 0;
        var sizeOfEachClass = classes.Where(cls => content.Any(cls.Contains)).Sum(cls => Math.Min(cls.Length, 15));
        return messBonus + sizeOfEachClass;
    }
}
