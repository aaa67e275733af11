/*
 * Group/parameter address pair; Increment carries every 256 parameters into the group, e.g.
 * (1,250) plus 10 gives (2,4).
 */
namespace ObbeNia.LeProt

{
    public struct ParameterIndex
    {
        public int Group;

        public int Parameter;

        public ParameterIndex(int group, int parameter)
        {
            this.Group = group;
            this.Parameter = parameter;
        }

        internal void Increment(int count)
        {
            Parameter += count;
            Group += Parameter / 256;
            Parameter %= 256;
        }
    }
}
