/*
 * Plain key/value holder with public fields, built either empty or with both values set.
 */
namespace Preferences
{
    public class Preference
    {
        public string Key;
        public string Value;

        public Preference()
        {
        }

        public Preference(string key, string value)
        {
            Key = key;
            Value = value;
        }
    }
}
