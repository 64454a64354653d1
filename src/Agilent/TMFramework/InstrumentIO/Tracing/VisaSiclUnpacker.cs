/*
 * Maps the five trace layers this unpacker handles to SupportedLayer records, and turns raw event
 * strings into messages through VisaSiclMessage.Create. The third constructor strings,
 * lower-cased, match the names SetMonitoringOptions switches on.
 */
namespace Agilent.TMFramework.InstrumentIO.Tracing
{
    using System.Collections.Generic;

    internal interface IUnpacker
    {
        SortedDictionary<string, SupportedLayer> SupportedLayers
        {
            get;
        }

        string TypeName
        {
            get;
        }

        bool IsSupportedLayer(string layerName);

        IMessage UnpackEventData(string esEvent);
    }

    internal class VisaSiclUnpacker : IUnpacker
    {
        public string _driverIviCom = "Instrument Driver IVI-COM";
        public string _visa = "Agilent VISA";
        public string _siclTop = "Agilent SICL top";
        public string _siclBottom = "Agilent SICL Bottom";
        public string _visaCom = "VisaCom";

        /// <summary>
        /// Keyed by layer name. Add throws on a duplicate key, and the sorted keys give
        /// AddMessageSourcesToSettings a fixed order.
        /// </summary>
        private SortedDictionary<string, SupportedLayer> _supportedLayers = new SortedDictionary<string, SupportedLayer>();

        public VisaSiclUnpacker()
        {
            _supportedLayers.Add(_driverIviCom, new SupportedLayer(_driverIviCom, _driverIviCom, "Driver, IVI-COM"));
            _supportedLayers.Add(_visaCom, new SupportedLayer(_visaCom, _visaCom, "VISA-COM"));
            _supportedLayers.Add(_visa, new SupportedLayer(_visa, _visa, "Agilent VISA"));
            _supportedLayers.Add(_siclTop, new SupportedLayer(_siclTop, _siclTop, "SICL"));
            _supportedLayers.Add(_siclBottom, new SupportedLayer(_siclBottom, _siclBottom, "SICL Detail"));
        }

        /// <summary>
        /// Returns the dictionary itself, so changes made by a caller affect this unpacker.
        /// </summary>
        public SortedDictionary<string, SupportedLayer> SupportedLayers
        {
            get
            {
                return _supportedLayers;
            }
        }

        public string TypeName
        {
            get
            {
                return "Agilent-VISA-SICL";
            }
        }

        /// <summary>
        /// Scans every value and compares its Name rather than the key, returning false when no
        /// layer matches.
        /// </summary>
        public bool IsSupportedLayer(string layerName)
        {
            foreach (KeyValuePair<string, SupportedLayer> pair in this._supportedLayers)
            {
                if (pair.Value.Name == layerName)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A null result is dropped by eventSink_MessageArrived.
        /// </summary>
        public IMessage UnpackEventData(string esEvent)
        {
            return VisaSiclMessage.Create(esEvent);
        }
    }
}
