/*
 * Immutable key-plus-modifiers value used by the keyboard lockers, with value equality so
 * combinations compare by content and work as set or dictionary keys. Two combinations are equal
 * when both the key code and the modifiers match. The single-argument constructor means no
 * modifiers.
 */
namespace SelmeNex.Domain.Interfaces
{
    using System;
    using Common;

    public class KeyCombination : IEquatable<KeyCombination>
    {
        public KeyCombination(KeyCode keyCode)
        {
            Modifiers = KeyModifiers.None;
            KeyCode = keyCode;
        }

        public KeyCombination(KeyModifiers modifiers, KeyCode keyCode)
        {
            Modifiers = modifiers;
            KeyCode = keyCode;
        }

        public KeyModifiers Modifiers { get; }

        public KeyCode KeyCode { get; }

        public bool Equals(KeyCombination other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return KeyCode == other.KeyCode && Modifiers == other.Modifiers;
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // An exact type match is required, so a derived instance never equals a base one, even
            // with the same fields.
            return obj.GetType() == GetType() && Equals((KeyCombination)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplying by 397 spreads the key code before the XOR with the modifier byte.
                // For example, key code 65 with Control (1) gives 65*397 = 25805, and XOR 1 gives
                // 25804; unchecked lets large products wrap instead of throwing.
                return ((int)KeyCode * 397) ^ (int)Modifiers;
            }
        }
    }
}
