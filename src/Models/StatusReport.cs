namespace Alessandria.Models
{
    /// <summary>
    /// A value that stays valid for the given number of seconds after it is set.
    /// </summary>
    public class StatusReport<T>(int validitySeconds)
    {
        private T _value;
        private DateTime _validUntil = DateTime.MinValue;

        public bool IsValid => DateTime.UtcNow < _validUntil;

        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                _validUntil = DateTime.UtcNow.AddSeconds(validitySeconds);
            }
        }
    }
}
