using VirindiViewService;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using System.Collections.Generic;
using IxroTro.Data;

namespace IxroTro.Trackers
{
    /// <summary>
    /// This object is used to track the most important fields that we need to know about for all worldobjects that we are tracking.
    /// </summary>
    public class TrackedObject
    {
        /// <summary>
        /// ID is the only identity used by the comparer and by the list rows.
        /// </summary>
        public int ID { get; set; }
        public int Icon { get; set; }
        /// <summary>
        /// X is east-west and Y is north-south, taken from the object's map coordinates with
        /// negative values meaning west and south.
        /// </summary>
        public double X { get; set; }
        public double Y { get; set; }
        public int Category { get; set; }
        /// <summary>
        /// Read as: WorldObject.ObjectClass
        /// </summary>
        public ObjectClass ObjClass { get; set; }
        public string Name { get; set; }
        public bool IsPet { get; set; }
        public bool IsSelf { get; set; } 
        /// <summary>
        /// Constructor -- Pass in a Decal.Adapter.Wrappers.WorldObject to create an instance of TrackedObject
        /// </summary>
        /// <param name="wo"></param>
        public TrackedObject(WorldObject wo)
        {
            try
            {
                ID = wo.Id;
                Icon = wo.Icon;
                Name = wo.Name;
                ObjClass = wo.ObjectClass;
                Category = wo.Category;
                // Each axis calls Coordinates() separately, so the two values come from two reads
                // of the object.
                X = wo.Coordinates().EastWest;
                Y = wo.Coordinates().NorthSouth;
                
                //Monsters with this behavior value are treated as pets
                if (wo.ObjectClass==ObjectClass.Monster && wo.Behavior.Equals(67108884))
                    IsPet = true;
                else
                    IsPet = false;

                // Self is decided by comparing names with the logged-in character, so any object
                // with the same name also counts as self.
                if (Name == CoreManager.Current.CharacterFilter.Name)
                    IsSelf = true;
                else
                    IsSelf = false;

            }
            catch (System.Exception ex)
            {
                // The exception is recorded through a newly created XML repository because this
                // class holds no repository of its own. Fields not yet assigned keep their
                // defaults.
                new XMLRepository().RecordException(ex);
                CoreManager.Current.Actions.AddChatText("[Radar]: Exception: " + ex.Message, 5);
            }
        }
    }

    /// <summary>
    /// This class was created in order to use the Tracked Object collections methods.
    /// </summary>
    public class TrackedObjectComparer : IEqualityComparer<TrackedObject>
    {
        /// <summary>
        /// Determines whether the specified TrackedObject is equal to the current TrackedObject
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public bool Equals(TrackedObject x, TrackedObject y)
        {
            bool ret = false;
            try
            {
                // Two objects are equal when their IDs match. A null argument throws, is caught
                // and recorded, and the method returns false.
                ret = x.ID.Equals(y.ID);
            }
            catch (System.Exception ex)
            {
                new XMLRepository().RecordException(ex);
                CoreManager.Current.Actions.AddChatText("[Radar]: Exception: " + ex.Message, 5);
            }
            return ret;
        }

        /// <summary>
        /// Serves a hash function for a particular type that is suitable for use in hashing algorithms and data structures like a hash table.
        /// In this case we'll just use a lower case version of the object's string representation as the hashcode value.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int GetHashCode(TrackedObject obj)
        {
            try
            {
                // The hash comes from the lowercased ToString text of the object, not from ID. If
                // an exception is caught, -1 is returned.
                return obj.ToString().ToLower().GetHashCode();
            }
            catch (System.Exception ex)
            {
                new XMLRepository().RecordException(ex);
                CoreManager.Current.Actions.AddChatText("[Radar]: Exception: " + ex.Message, 5);
                return -1;
            }
        }
    }
}
