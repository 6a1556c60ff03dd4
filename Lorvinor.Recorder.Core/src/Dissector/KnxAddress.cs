/*
 * Base for bus addresses that stores the raw 16-bit value and sends equality and ordering to the
 * matching subclass comparer when both sides are the same kind. Addresses of different kinds are
 * never equal, and mixed lists sort by kind first and then by number.
 */
using System;

namespace Lorvinor.Recorder.Core.Dissector
{
    public abstract class KnxAddress : IEquatable<KnxAddress>, IComparable<KnxAddress>, IComparable, 
        IFormattable
    {
        private readonly ushort _address;
        
        public abstract string ToString(string format, IFormatProvider formatProvider);
        /// <summary>
        /// Declared abstract override so each subclass must supply its own text form instead of
        /// inheriting the one from Object.
        /// </summary>
        public abstract override string ToString();
        
        protected KnxAddress(ushort address)
        {
            _address = address;
        }
        
        protected ushort Address => _address;
        
        #region Equality, Comparing and Casting

        /// <summary>
        /// The same number in different kinds still returns false, as does a null other, because
        /// the type patterns fail on null.
        /// </summary>
        public bool Equals(KnxAddress other)
        {
            if (this is IndividualAddress thisIndividual)
            {
                if (other is IndividualAddress otherIndividual)
                {
                    return thisIndividual.Equals(otherIndividual);
                }
            }
            else if (this is GroupAddress thisGroup)
            {
                if (other is GroupAddress otherGroup)
                {
                    return thisGroup.Equals(otherGroup);
                }
            }

            return false;
        }
        
        /// <summary>
        /// Drops the kind, so an individual address and a group address holding the same number
        /// convert to the same ushort.
        /// </summary>
        public static implicit operator ushort(KnxAddress address)
        {
            return address._address;
        }

        /// <summary>
        /// When the kinds differ, the kind of this instance decides the result: an individual
        /// address returns -1 and a group address returns 1. An instance of neither kind returns 0.
        /// </summary>
        public int CompareTo(KnxAddress other)
        {
            if (this is IndividualAddress thisIndividual)
            {
                if (other is IndividualAddress otherIndividual)
                {
                    return thisIndividual.CompareTo(otherIndividual);
                }

                return -1;
            }

            if (this is GroupAddress thisGroup)
            {
                if (other is GroupAddress otherGroup)
                {
                    return thisGroup.CompareTo(otherGroup);
                }
                
                return 1;
            }

            return 0;
        }

        public int CompareTo(object obj)
        {
            // A null or non-address argument returns 1, so it sorts before this address.
            if (obj is not KnxAddress other)
                return 1;
            return CompareTo(other);
        }
        
        public static bool operator >=(KnxAddress left, KnxAddress right)
        {
            // The left operand must be non-null because CompareTo is called on it; the other three
            // operators share this requirement.
            return left.CompareTo(right) >= 0;
        }

        public static bool operator >(KnxAddress left, KnxAddress right)
        {
            return left.CompareTo(right) > 0;
        }

        public static bool operator <=(KnxAddress left, KnxAddress right)
        {
            return left.CompareTo(right) <= 0;
        }

        public static bool operator <(KnxAddress left, KnxAddress right)
        {
            return left.CompareTo(right) < 0;
        }

        #endregion
    }
}
