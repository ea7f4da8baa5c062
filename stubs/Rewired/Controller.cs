// Stand-in for Rewired (input): a controller; its buttons read the host's InputTable.
namespace Rewired
{
    public abstract class Controller
    {
        protected Controller(int id, string name, ControllerType type)
        {
            this.id = id;
            this.name = name;
            this.type = type;
        }

        public int id { get; }

        public string name { get; }

        public ControllerType type { get; }

        public bool GetAnyButton()
        {
            return InputTable.AnyDown(type);
        }

        public bool GetAnyButtonDown()
        {
            return InputTable.AnyDown(type);
        }

        public bool GetAnyButtonUp()
        {
            return InputTable.AnyUp(type);
        }

        public ControllerPollingInfo PollForFirstButtonDown()
        {
            return new ControllerPollingInfo(InputTable.AnyDown(type));
        }

        /// <summary>No controller here carries an extension (a DualShock 4 one included).</summary>
        public T GetExtension<T>() where T : class
        {
            return null;
        }
    }
}
