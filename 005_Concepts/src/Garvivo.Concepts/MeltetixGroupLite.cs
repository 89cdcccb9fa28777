/*
 * Models a group of arrangement entries inside one Arrangement: Thorts holds the current members,
 * while a private list keeps the remembered order, which can include entries that are no longer
 * members. Groups round-trip through SerializableMeltetixGroup by entry Guid, and a sorted-Guid
 * key identifies groups whose members match regardless of order. InsertBeforeLite uses the
 * remembered order to place an entry among the current members, and the clone methods carry that
 * order into the copy.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Garvivo.Concepts
{
    public class MeltetixGroupLite
    {
        public Guid Guid {  get; private set; }
        public readonly Arrangement Arrangement;
        public Guid ClonedFromGuid { get; private set; }
        /// <summary>
        /// Remembered order of entries. Remove leaves it untouched, so a removed entry keeps its
        /// slot and can be reinserted where it was.
        /// </summary>
        private readonly List<MeltetixArrangementData> _orderOfThorts = new List<MeltetixArrangementData>();
        public List<MeltetixArrangementData> Thorts = new List<MeltetixArrangementData>();
        internal MeltetixGroupLite(Arrangement arrangement)
        {
            Arrangement = arrangement;
            Guid = Guid.NewGuid();
        }

        internal MeltetixGroupLite(Arrangement arrangement, Guid guid)
        {
            Arrangement = arrangement;
            Guid = guid;
        }

        /// <summary>
        /// Ids with no matching thort in the arrangement are skipped, and the rest fill both lists
        /// in serialized order.
        /// </summary>
        internal MeltetixGroupLite(Arrangement arrangement, SerializableMeltetixGroup serializedGroup)
        {
            Arrangement = arrangement;
            foreach (var id in serializedGroup.Thorts)
            {
                var meltetix = Arrangement.Thoughts.Thorts.Find(o => o.Guid == id);
                if (meltetix != null)
                {
                    Thorts.Add(meltetix.ArrangementData[Arrangement.Guid]);
                    _orderOfThorts.Add(meltetix.ArrangementData[Arrangement.Guid]);
                }
            }
            _text = serializedGroup.Text;
        }
        private string _text = "";
        public virtual string Text { get { return _text; } set { _text = value; } }
        /// <summary>
        /// Sorting makes the key independent of member order: members with Guids B and A give
        /// "|A|B" either way. An empty group gives "".
        /// </summary>
        public virtual string MembershipKey {
            get
            {
                var listOrderedGuids = new List<Guid>(Thorts.Count);
                foreach (var t in Thorts)
                    listOrderedGuids.Add(t.Guid);
                listOrderedGuids.Sort();
                var key = "";
                foreach (var guid in listOrderedGuids)
                    key += "|" + guid.ToString();
                return key;
            }
        }

        /// <summary>
        /// Appends to Thorts only; the remembered order is not updated here.
        /// </summary>
        internal virtual void Add(MeltetixArrangementData t)
        {
            Thorts.Add(t);
        }

        internal virtual void Remove(MeltetixArrangementData t)
        {
            Thorts.Remove(t);
        }
        internal void AddRange(IEnumerable<MeltetixArrangementData> collection)
        {
            foreach (MeltetixArrangementData  t in collection)
            {
                Add(t);
            }
        }

        /// <summary>
        /// Member Guids are written in the current Thorts order.
        /// </summary>
        public virtual SerializableMeltetixGroup Serialize()
        {
            var serializedGroup = new SerializableMeltetixGroup() { Guid = Guid, Text = Text };

            foreach (MeltetixArrangementData meltetix in Thorts)
            {
                serializedGroup.Thorts.Add(meltetix.Guid);
            }

            return serializedGroup;
        }

        /// <summary>
        /// Keeps the same Guid and shares the same entry references rather than copying the
        /// entries.
        /// </summary>
        internal MeltetixGroupLite CloneLite()
        {
            var newgroup = new MeltetixGroupLite(Arrangement, Guid) { Text = Text };
            newgroup._orderOfThorts.AddRange(_orderOfThorts);
            newgroup.AddRange(Thorts);
            return newgroup;
        }

        public MeltetixGroup CloneGroup(Arrangement newArrangement)
        {
            MeltetixGroup newgroup = new MeltetixGroup(newArrangement);
            newgroup._orderOfThorts.AddRange(_orderOfThorts);
            // Each member is cloned through its thort with the new group as target; members are
            // not added to newgroup directly here.
            foreach(var t in Thorts)
            {
                t.Meltetix.Clone(newgroup, Arrangement.Guid);
            }
            newgroup.Text = Text;
            newgroup.ClonedFromGuid = Guid;
            // Applied category sets exist only on MeltetixGroup, so a plain lite group skips this
            // copy.
            var group = this as MeltetixGroup;
            if (group != null && newArrangement.Thoughts.CategorySets != null)
            {
                Thoughts.CloneAppliedCategories(Arrangement.Thoughts, group.AppliedCategorySets, newArrangement.Thoughts, newgroup.AppliedCategorySets);
            }
            return newgroup;
        }

        /// <summary>
        /// Returns the member Guids as they were before the call, including when nothing changes
        /// because t is already a member.
        /// </summary>
        protected List<Guid> InsertBeforeLite(MeltetixArrangementData t, MeltetixArrangementData before)
        {
            var oldOrderOfThorts = new List<Guid>();

            foreach( var o in Thorts)
            {
                oldOrderOfThorts.Add(o.Guid);
            }

            if (Thorts.Contains(t))
            {
                return oldOrderOfThorts;
            }
            if (Thorts.Count == 10000)
            {
                throw new BadThoughtsException("Adding too many thorts to MeltetixGroup.");
            }
            // Removing t first lets it be reinserted at its new place. When t is before, its
            // remembered slot is kept.
            if (t != before)
            {
                _orderOfThorts.Remove(t);
            }
            int indexBefore = 0, indexBeforeOrder = 0;
            var enumeratorOrder = Thorts.GetEnumerator();
            var enumeratorOrderOfThorts = _orderOfThorts.GetEnumerator();
            enumeratorOrder.MoveNext();
            // Walks the remembered order up to before, stepping through Thorts in step, so
            // indexBefore counts the current members that come earlier. With order [a,c,d],
            // members [a,c] and before d, t goes to index 2. If before is never reached, t is
            // appended.
            while (enumeratorOrderOfThorts.MoveNext() && enumeratorOrderOfThorts.Current != before)
            {
                if (enumeratorOrderOfThorts.Current == enumeratorOrder.Current)
                {
                    indexBefore++;
                    enumeratorOrder.MoveNext();
                }
                indexBeforeOrder++;
            }
            Thorts.Insert(indexBefore, t);
            // The loop stops on t only when t is before and is already remembered, and then it
            // must not be inserted twice.
            if (enumeratorOrderOfThorts.Current != t)
            {
                _orderOfThorts.Insert(indexBeforeOrder, t);
            }

            return oldOrderOfThorts;
        }

        /// <summary>
        /// Allowed only while the group is empty, so the copied order cannot conflict with existing
        /// members.
        /// </summary>
        internal void CopyOrderOfThorts(MeltetixGroupLite groupLite)
        {
            if (Thorts.Count > 0)
            {
                throw new InvalidOperationException("Cannot transfer ordering of thorts from another TGL while non-empty.");
            }
            _orderOfThorts.Clear();
            _orderOfThorts.AddRange(groupLite._orderOfThorts);
        }

        public Vector2 MeanLocation()
        {
            var location = new Vector2();
            foreach (var meltetix in Thorts)
            {
                location += meltetix.Location;
            }
            // Guards against dividing by zero: an empty group yields the zero vector. For example,
            // (0,0) and (2,4) give (1,2).
            if(Thorts.Count > 0)
            {
                location /= Thorts.Count;
            }
            return location;
        }

        public Vector3 MeanLocation3D()
        {
            var location = new Vector3();
            foreach (var meltetix in Thorts)
            {
                // Each point is mapped by its own current group, not by this one.
                location += meltetix.CurrentGroup.Map2DTo3D(meltetix.Location);
            }
            if (Thorts.Count > 0)
            {
                location /= Thorts.Count;
            }
            return location;
        }
    }
}
