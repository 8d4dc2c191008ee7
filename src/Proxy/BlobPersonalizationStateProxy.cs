/*
 * Gives this code access to the serialization of the framework's internal BlobPersonalizationState
 * type through reflection. The type and its non-public static DeserializeData and SerializeData
 * methods are looked up once in static initializers. throwOnError makes a missing type fail on
 * first use of the class. Each public method only forwards its argument to the matching method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Web.Compilation;

namespace Dorvatix.WebParts.Providers.Proxy
{
    internal sealed class BlobPersonalizationStateProxy
    {
        #region Members

        private static System.Type _blobPersStateType = BuildManager.GetType("System.Web.UI.WebControls.WebParts.BlobPersonalizationState", throwOnError: true);
        
        private static string _webPartManagerPersonalizationID;

        private static MethodInfo _deserializeData = _blobPersStateType.GetMethod("DeserializeData", BindingFlags.Static | BindingFlags.NonPublic);

        private static MethodInfo _serializeData = _blobPersStateType.GetMethod("SerializeData", BindingFlags.Static | BindingFlags.NonPublic);
        #endregion

        #region Static Constructor

        static BlobPersonalizationStateProxy()
        {
            // The manager record's key is read once from a non-public static field, after the
            // field initializers above have run.
            _webPartManagerPersonalizationID = _blobPersStateType.GetField("WebPartManagerPersonalizationID", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null) as string;
        }
        #endregion

        #region Properties

        public static string WebPartManagerPersonalizationID
        {
            get { return _webPartManagerPersonalizationID; }
        }
        #endregion

        #region Public Methods

        public static IDictionary DeserializeData(byte[] data)
        {
            object[] parameters = { data };
            return _deserializeData.Invoke(null, parameters) as IDictionary;
        }

        public static byte[] SerializeData(IDictionary data)
        {
            object[] parameters = { data };
            return _serializeData.Invoke(null, parameters) as byte[];
        }
        #endregion
    }
}
