using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace ReaderUtils.FlowRemotePreferences
{
    /// <summary>
    /// One preference key as the FlowCode app's RemotePreferences service returns it.
    /// </summary>
    [DataContract]
    public class RemotePreferenceItem
    {
        [DataMember]
        public string KeyGroupName { get; set; }
        [DataMember]
        public string KeyName { get; set; }
        [DataMember]
        public string KeyValue { get; set; }
    }

    /// <summary>
    /// Contract of the FlowCode app's RemotePreferences service.
    /// </summary>
    [ServiceContract]
    public interface IRemotePreferences
    {
        [OperationContract]
        RemotePreferenceItem[] GetPreferenceKeys();
    }

    public class RemotePreferencesClient : ClientBase<IRemotePreferences>, IRemotePreferences
    {
        public RemotePreferencesClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public RemotePreferenceItem[] GetPreferenceKeys()
        {
            return Channel.GetPreferenceKeys();
        }
    }
}
