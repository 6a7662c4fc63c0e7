/*
 * Prepares remoting. The first call registers custom serializers, and every call initializes
 * contracts for the assembly of the type behind SelectionToken.HideDevice.
 */
using CoreLib;
using NGraphics;
using Remoting;
using System;
using System.Text;
using Newtonsoft.Json;

namespace Seldevel.Common
{
    public static class RemoteHelper
    {
        static bool _initialized = false;
        public static void Init(ConstructType type)
        {
            if (!_initialized)
            {
                // The instance is discarded at once, so only its constructor's effects matter.
                new ActivatorDesigner();
                Serializer.RegisterCustomSerializer<MetaUI.MetaSettings>(SerializeMetaSettings, DeserializeMetaSettings);
                // Exception bundles are sent as compact UTF-8 JSON of the
                // MethodSettings.HideDevice conversion. They are read back by deserializing that
                // JSON directly into ExceptionBundle.
                Serializer.RegisterCustomSerializer<Seldevel.ExceptionManagement.ExceptionBundle>(obj => Encoding.UTF8.GetBytes(MethodSettings.HideDevice(obj).ToJson(Newtonsoft.Json.Formatting.None)),
                    (targetType, bytes) => JsonConvert.DeserializeObject<Seldevel.ExceptionManagement.ExceptionBundle>(Encoding.UTF8.GetString(bytes)));
                _initialized = true;
            }
            ContractHelper.Init(type, new[] { Type.GetTypeFromHandle(SelectionToken.HideDevice()).Assembly });
        }

        public static byte[] SerializeMetaSettings(object obj)
        {
            string config = ((MetaUI.MetaSettings)obj).Serialize(false);
            return Encoding.UTF8.GetBytes(config);
        }

        public static object DeserializeMetaSettings(Type type, byte[] bytes)
        {
            return MetaUI.MetaSettings.Deserialize(Encoding.UTF8.GetString(bytes));
        }
    }
}
