using System;
using System.Collections;
using System.Collections.Generic;

namespace Agilent.TMFramework.InstrumentIO.Tracing
{
    /// <summary>
    /// Represents a collection of IUnpacker interfaces
    /// </summary>
    internal class UnpackerCollection : System.Collections.CollectionBase
    {
        /// <summary>
        /// A map of layer IDs vs. supported layers, sorted by ID.
        /// </summary>
        private SortedDictionary<String, SupportedLayer> m_supportedLayers =
            new SortedDictionary<string, SupportedLayer>();

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the UnpackerCollection class, which is empty. 
        /// </summary>
        public UnpackerCollection()
            : base()
        {
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Adds unpackers if not already contained.
        /// </summary>
        /// <param name="unpacker">IUnpacker to add to the collection</param>
        public void Add(IUnpacker unpacker)
        {
            Boolean unpackerAlreadyExists = false;

            foreach (IUnpacker existingUnpacker in this.List)
            {
                // Duplicates are detected by TypeName, not by reference; the first unpacker added
                // with a given name wins. The loop also keeps going after a match.
                if (existingUnpacker.TypeName.Equals(unpacker.TypeName))
                {
                    unpackerAlreadyExists = true;
                }
            }
            if (!unpackerAlreadyExists)
                this.List.Add(unpacker);
        }

        /// <summary>
        /// Return an unpacker based on layer name.
        /// </summary>
        /// <param name="layerName"></param>
        /// <returns></returns>
        public IUnpacker GetUnpackerFor(String layerName)
        {
            // Returns the first unpacker in insertion order that accepts the layer, or null if
            // none does.
            foreach (IUnpacker unpacker in this)
            {
                if (unpacker.IsSupportedLayer(layerName))
                {
                     return (unpacker);
                }
            }
            return null;
        }

        /// <summary>
        /// Gets a value indicating the supported I/O layers and their corresponding
        /// IO_TRANS_LAYER entities.
        /// </summary>
        public SortedDictionary<String, SupportedLayer> SupportedLayers
        {
            get
            {
                // clear the existing list of supported layers
                this.m_supportedLayers.Clear();

                // update the list of supported layers
                foreach (IUnpacker unpacker in this.List)
                {
                    foreach (KeyValuePair<String, SupportedLayer> kvp in unpacker.SupportedLayers)
                    {
                        // Add throws ArgumentException if two unpackers report the same layer key.
                        m_supportedLayers.Add(kvp.Key, kvp.Value);
                    }
                }

                return this.m_supportedLayers;
            }
        }
        #endregion
    }
}
