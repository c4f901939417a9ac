// Stand-in for the game's rule choice mask: one bit per rule choice (by global index).
using System.Collections;

namespace RoR2
{
    public class RuleChoiceMask
    {
        private readonly BitArray _bits;

        public RuleChoiceMask(int choiceCount = 0)
        {
            _bits = new BitArray(choiceCount);
        }

        public bool this[int choiceIndex]
        {
            get => choiceIndex >= 0 && choiceIndex < _bits.Length && _bits[choiceIndex];
            set
            {
                // Grows on write here; the game's mask keeps the rule catalog's fixed length.
                if (choiceIndex >= _bits.Length)
                {
                    _bits.Length = choiceIndex + 1;
                }

                _bits[choiceIndex] = value;
            }
        }

        public bool this[RuleChoiceDef choiceDef]
        {
            get => choiceDef != null && this[choiceDef.globalIndex];
            set => this[choiceDef.globalIndex] = value;
        }
    }
}
