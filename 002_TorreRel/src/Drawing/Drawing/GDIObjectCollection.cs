/*
 * Holds named GDI+ images, pens, brushes and regions for later lookup, and owns their disposal.
 * Add puts each object into the dictionary for its runtime type and records that kind under the
 * same id in a lookup table. The indexer and Remove read the lookup table first to pick the
 * dictionary. Remove disposes the object it drops, and Dispose disposes every object still held,
 * so callers should not dispose objects they have added.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace TorreRel.Drawing.Drawing
{
    public sealed class GDIObjectCollection : IDisposable
    {
        private Dictionary<string, System.Drawing.Image> images = new Dictionary<string, Image>();
        private Dictionary<string, System.Drawing.Pen> pens = new Dictionary<string, Pen>();
        private Dictionary<string, System.Drawing.Brush> brushes = new Dictionary<string, Brush>();
        private Dictionary<string, System.Drawing.Region> regions = new Dictionary<string, System.Drawing.Region>();
        /// <summary>
        /// Maps each id to the dictionary that holds it, so lookups need one test instead of
        /// probing all four dictionaries.
        /// </summary>
        private Dictionary<string, ObjectType> lookupTable = new Dictionary<string, ObjectType>();

        public object this[string id]
        {
            get {
                // An unknown id yields null rather than throwing.
                if(!lookupTable.ContainsKey(id))
                    return null;
                ObjectType o = lookupTable[id];
                if(o == ObjectType.Brush)
                    return brushes[id];
                if(o == ObjectType.Image)
                    return images[id];
                if(o == ObjectType.Pen)
                    return pens[id];
                if(o == ObjectType.Region)
                    return regions[id];
                return null;
            }
        }

        private enum ObjectType
        {
            Image,
            Pen,
            Brush,
            Region
        }

        /// <summary>
        /// Objects of any other type, and null, fail every test and are not stored. If the id is
        /// already in the same kind dictionary, Dictionary.Add throws before lookupTable changes.
        /// </summary>
        public void Add(string id, Object gdiObject)
        {
            if(gdiObject is Image) {
                images.Add(id, gdiObject as Image);
                lookupTable.Add(id, ObjectType.Image);
            } else if(gdiObject is Pen) {
                pens.Add(id, gdiObject as Pen);
                lookupTable.Add(id, ObjectType.Pen);
            } else if(gdiObject is Brush) {
                brushes.Add(id, gdiObject as Brush);
                lookupTable.Add(id, ObjectType.Brush);
            } else if(gdiObject is System.Drawing.Region) {
                regions.Add(id, gdiObject as System.Drawing.Region);
                lookupTable.Add(id, ObjectType.Region);
            }
        }

        public void Remove(string id)
        {
            if(!lookupTable.ContainsKey(id))
                return;
            ObjectType o = lookupTable[id];
            if(o == ObjectType.Brush) {
                brushes[id].Dispose();
                brushes.Remove(id);
            } else if(o == ObjectType.Image) {
                images[id].Dispose();
                images.Remove(id);
            } else if(o == ObjectType.Pen) {
                pens[id].Dispose();
                pens.Remove(id);
            } else if(o == ObjectType.Region) {
                regions[id].Dispose();
                regions.Remove(id);
            }
            // The lookup entry is removed in every branch, so the id can be added again
            // afterwards.
            lookupTable.Remove(id);
        }

        /// <summary>
        /// Entries stay in the dictionaries, so the indexer afterwards returns objects that have
        /// been disposed.
        /// </summary>
        public void Dispose()
        {
            foreach(KeyValuePair<string, Image> pair in images)
                pair.Value.Dispose();
            foreach(KeyValuePair<string, Pen> pair in pens)
                pair.Value.Dispose();
            foreach(KeyValuePair<string, Brush> pair in brushes)
                pair.Value.Dispose();
            foreach(KeyValuePair<string, System.Drawing.Region> pair in regions)
                pair.Value.Dispose();
        }
    }
}
