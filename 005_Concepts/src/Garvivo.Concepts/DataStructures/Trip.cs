/*
 * Holds a named, optionally public trip made of an ordered list of TripStep objects. A trip is
 * built either from its serialized form, rebuilding each step, or empty under a given Guid.
 * Serialize turns it back into that form and stamps the visit time.
 */
using Microsoft.Xna.Framework;
using System.Text;

namespace Garvivo.Concepts
{
	public class Trip
	{
		/// <summary>
		/// The limit counts UTF-8 bytes, not characters. For example, 500 two-byte characters make
		/// 1000 bytes and pass, but 501 fail.
		/// </summary>
		private const int SizeLimitName = 1000;
        private string _name = "";
        private List<TripStep> _tripSteps = new();

        public Trip(SerializableTrip serializedtrip)
        {
            this.Guid = serializedtrip.Guid;
            // This goes through the Name setter, so an oversized stored name throws
            // BadTripException while loading.
            this.Name = serializedtrip.Name;
            this.Public = serializedtrip.Public;
            foreach (var serializedTripStep in serializedtrip.TripSteps)
			{
				_tripSteps.Add(new TripStep(serializedTripStep));
			}
        }

		public Trip(Guid assignedGuid) 
		{
			this.Guid = assignedGuid;
		}

        public Guid Guid { get; private set; }
		public bool Public { get; set; }
		public string Name
		{
			get => _name;
			set
			{
				if (Encoding.UTF8.GetByteCount(value) > SizeLimitName)
				{
					throw new BadTripException("Setting too long name.");
				}
				_name = value;
			}
		}
		public List<TripStep> TripSteps
		{
			get => _tripSteps;
			// The setter stores a copy of the given list, but the getter returns the live list, so
			// callers can change it in place.
			set => _tripSteps = new(value);
		}

		public void SetTripSteps(List<TripStep> newList)
		{
			this._tripSteps = new(newList);
		}

        public void AddTripStep(TripStep ts)
        {
            _tripSteps.Add(ts);
        }

        public void RemoveTripStep(TripStep ts)
        {
            // TripStep does not override Equals, so this removes the first reference-equal step.
            // Removing a step that is not in the list does nothing.
            _tripSteps.Remove(ts);
        }

        public SerializableTrip Serialize()
        {
			SerializableTrip serializedTrip = new()
			{
				Guid = this.Guid,
				Name = this.Name,
				TimeLastVisited = (long)((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds / 1000),
                Public = this.Public,
            };
			foreach (var tripStep in _tripSteps)
			{
				serializedTrip.TripSteps.Add(tripStep.Serialize());
			}

            return serializedTrip;
		}
    }
}
