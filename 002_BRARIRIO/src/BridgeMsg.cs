namespace BRARIRIO
{
    /// <summary>
    /// One message on the Kaiser Interactive link, both ways: commands in ("cmd", plus the link's own
    /// "_connected", "_disconnected" and "_invalid"), acks, events and state out. Public fields, so
    /// JsonUtility reads and writes it.
    /// </summary>
    [System.Serializable]
    public class BridgeMsg
    {
        public string t;
        public long id;
        public string op;
        public int n;
        public float force;
        public float total;
        public float remaining;
        public string image;
        public string result;
        public float value;
        public string text;

        public bool ok;
        public string msg;
        public int level;
        public bool completed;
        public string levelName;
        public int best;
        public int falls;
        public int deaths;
        public string phase;
        public string version;
    }
}
