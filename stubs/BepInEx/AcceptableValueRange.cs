// Stand-in for BepInEx's acceptable-value checks: AcceptableValueBase and AcceptableValueRange<T>, which clamps.
using System;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Equal minimum and maximum are accepted in this stub, unlike BepInEx, which throws
            // unless the minimum is strictly lower.
            if (maxValue.CompareTo(minValue) < 0)
            {
                throw new ArgumentException("minValue must be lower than maxValue");
            }

            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }

            if (MaxValue.CompareTo(value) < 0)
            {
                return MaxValue;
            }

            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString()
            => "# Acceptable value range: From " + ConfigFile.ToText(MinValue) + " to " + ConfigFile.ToText(MaxValue);
    }
}
