/*
 * A table of shared BuilderConverter values, created in declaration order when the class is first
 * used. Most entries come from three factories. ConnectOutline takes a looked-up name and a float.
 * UpdateAction takes either four floats from 0 to 1 or four ints from 0 to 255. PrintIcon takes
 * two zeros and two floats. Two entries reuse existing static members instead. If any factory or
 * lookup throws during initialization, every later use of the class fails with a
 * TypeInitializationException.
 */
namespace CoreLib
{
    public class StreamLayout
    {
        /// <summary>
        /// Every ConnectOutline entry passes 1f as the second argument except previousGenerator,
        /// which passes 0.3f.
        /// </summary>
        public static readonly BuilderConverter keywordsInitialized = BuilderConverter.ConnectOutline(StreamEventArgs.HideDevice(56126), 1f);
        public static readonly BuilderConverter currentData = BuilderConverter.ConnectOutline(StreamEventArgs.HideDevice(56139), 1f);
        public static readonly BuilderConverter logID = BuilderConverter.ConnectOutline(StreamEventArgs.HideDevice(56152), 1f);
        public static readonly BuilderConverter queryHeader = BuilderConverter.ConnectOutline(StreamEventArgs.HideDevice(56165), 1f);
        public static readonly BuilderConverter handlerHandle = BuilderConverter.ConnectOutline(StreamEventArgs.HideDevice(56178), 1f);
        public static readonly BuilderConverter currentAddress = BuilderConverter.ConnectOutline(StreamEventArgs.HideDevice(56191), 1f);
        public static readonly BuilderConverter versionCount = BuilderConverter.ConnectOutline(StreamEventArgs.HideDevice(56204), 1f);
        public static readonly BuilderConverter idLength = BuilderConverter.ConnectOutline(StreamEventArgs.HideDevice(56217), 1f);
        public static readonly BuilderConverter lastReason = BuilderConverter.ConnectOutline(StreamEventArgs.HideDevice(56230), 1f);
        public static readonly BuilderConverter lockMap = BuilderConverter.ConnectOutline(StreamEventArgs.HideDevice(56243), 1f);
        /// <summary>
        /// These entries use the float overload of UpdateAction with values from 0 to 1. Argument
        /// type picks the overload, so writing 1 instead of 1f would select the integer overload
        /// used further down.
        /// </summary>
        public static readonly BuilderConverter lockEnabled = BuilderConverter.UpdateAction(1f, 0f, 0f, 0.8f);
        public static readonly BuilderConverter filterDisposed = BuilderConverter.UpdateAction(0f, 0f, 1f, 0.8f);
        public static readonly BuilderConverter nextOutput = BuilderConverter.UpdateAction(0.2f, 0.2f, 0.2f, 0.8f);
        public static readonly BuilderConverter propStoreInitialized = BuilderConverter.ConnectOutline(StreamEventArgs.HideDevice(56256), 1f);
        public static readonly BuilderConverter windowID = BuilderConverter.ConnectOutline(StreamEventArgs.HideDevice(56269), 1f);
        public static readonly BuilderConverter containerSet = BuilderConverter.PrintIcon(0f, 0f, 0.96f, 1f);
        /// <summary>
        /// Integer arguments select the other UpdateAction overload; every value passed to it here
        /// lies between 0 and 255.
        /// </summary>
        public static readonly BuilderConverter categoryCount = BuilderConverter.UpdateAction(28, 58, 14, 180);
        /// <summary>
        /// Reuses an existing BuilderConverter member instead of building a new value;
        /// timerAvailable does the same with UnregisterServer.
        /// </summary>
        public static readonly BuilderConverter captionToken = BuilderConverter.HideDevice;
        public static readonly BuilderConverter fontInstance = BuilderConverter.UpdateAction(112, 112, 117, 255);
        public static readonly BuilderConverter uriID = BuilderConverter.ConnectOutline(StreamEventArgs.HideDevice(56282), 1f);
        public static readonly BuilderConverter optionsPosition = BuilderConverter.UpdateAction(110, 0, 1, 255);
        /// <summary>
        /// Every PrintIcon entry passes zero for the first two arguments and varies only the last
        /// two.
        /// </summary>
        public static readonly BuilderConverter valuesInitialized = BuilderConverter.PrintIcon(0f, 0f, 0.03f, 0.08f);
        public static readonly BuilderConverter nodeInitialized = BuilderConverter.PrintIcon(0f, 0f, 0.03f, 0.21f);
        public static readonly BuilderConverter childFilter = BuilderConverter.PrintIcon(0f, 0f, 0.7f, 0.6f);
        public static readonly BuilderConverter timerAvailable = BuilderConverter.UnregisterServer;
        public static readonly BuilderConverter managerList = BuilderConverter.PrintIcon(0f, 0f, 0.1f, 1f);
        /// <summary>
        /// variableCache, addressPosition, propStore, sessionAvailable and captionMap are built
        /// from identical arguments. queryAvailable and optionsInitialized are likewise identical,
        /// so editing one entry alone makes it differ from its twins.
        /// </summary>
        public static readonly BuilderConverter variableCache = BuilderConverter.PrintIcon(0f, 0f, 0.25f, 1f);
        public static readonly BuilderConverter addressPosition = BuilderConverter.PrintIcon(0f, 0f, 0.25f, 1f);
        public static readonly BuilderConverter propStore = BuilderConverter.PrintIcon(0f, 0f, 0.25f, 1f);
        public static readonly BuilderConverter sessionAvailable = BuilderConverter.PrintIcon(0f, 0f, 0.25f, 1f);
        public static readonly BuilderConverter captionMap = BuilderConverter.PrintIcon(0f, 0f, 0.25f, 1f);
        public static readonly BuilderConverter queryAvailable = BuilderConverter.UpdateAction(195, 0, 0, 255);
        public static readonly BuilderConverter optionsInitialized = BuilderConverter.UpdateAction(195, 0, 0, 255);
        public static readonly BuilderConverter currentHandler = BuilderConverter.PrintIcon(0f, 0f, 0.35f, 1f);
        public static readonly BuilderConverter firstKeywords = BuilderConverter.PrintIcon(0f, 0f, 0.65f, 1f);
        public static readonly BuilderConverter previousGenerator = BuilderConverter.ConnectOutline(StreamEventArgs.HideDevice(1754), 0.3f);
        public static readonly BuilderConverter messageInitialized = BuilderConverter.ConnectOutline(StreamEventArgs.HideDevice(56295), 1f);
        public static readonly BuilderConverter rootKeywords = BuilderConverter.ConnectOutline(StreamEventArgs.HideDevice(56308), 1f);
        public static readonly BuilderConverter handlerID = BuilderConverter.ConnectOutline(StreamEventArgs.HideDevice(56321), 1f);
        /// <summary>
        /// These four entries use the integer overload, each with 255 as the last argument.
        /// </summary>
        public static readonly BuilderConverter nextNode = BuilderConverter.UpdateAction(254, 210, 206, 255);
        public static readonly BuilderConverter childOptions = BuilderConverter.UpdateAction(255, 236, 207, 255);
        public static readonly BuilderConverter reasonCache = BuilderConverter.UpdateAction(224, 240, 215, 255);
        public static readonly BuilderConverter managerLength = BuilderConverter.UpdateAction(255, 185, 185, 255);
    }
}
