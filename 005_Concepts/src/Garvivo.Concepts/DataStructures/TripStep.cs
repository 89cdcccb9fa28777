/*
 * Captures one stop of a trip: its name and description, the sphere and network sphere it shows,
 * selection, grouping and category IDs, and the camera position, up vector, zoom and view mode. A
 * step is either rebuilt from a SerializableTripStep or created empty under a given Guid.
 * Serialize copies the same fields back, converting the Vector3 values to their serializable form.
 * Name and description lengths are enforced in UTF-8 bytes by their setters.
 */
using Microsoft.Xna.Framework;
using System.Text;

namespace Garvivo.Concepts
{
	public class TripStep
	{
		private const int SizeLimitName = 1000;
		/// <summary>
		/// For example, 10000 ASCII characters pass, but 5001 two-byte characters (10002 bytes) do
		/// not.
		/// </summary>
		private const int SizeLimitTripStepDescription = 10000;
        private string _description = "";
        private string _name = "";

		public string SphereId { get; set; } = "";
		public string NetworkSphereId { get; set; } = "";

        public TripStep(SerializableTripStep serializedTripStep)
        {
			this.Guid = serializedTripStep.Guid;
			// Name and Description are assigned through their setters, so oversized serialized
			// text throws BadTripException and no TripStep is created.
			this.Name = serializedTripStep.Name;
			this.Description = serializedTripStep.Description;
			this.SphereId = serializedTripStep.SphereId;
			this.RaisedMeltetix = serializedTripStep.RaisedMeltetix;
			this.SelectedMeltetix = serializedTripStep.SelectedMeltetix;
			this.SelectedGroup = serializedTripStep.SelectedGroup;
			// ToVector3 here and new(...) in Serialize convert between Vector3 and its serialized
			// form in each direction.
			this.CameraLocation = serializedTripStep.CameraLocation.ToVector3();
			this.UpVector = serializedTripStep.UpVector.ToVector3();
			this.Zoom = serializedTripStep.Zoom;
			this.ViewMode = serializedTripStep.ViewMode;
			this.CategorySet = serializedTripStep.CategorySet;
			this.Arrangement = serializedTripStep.Arrangement;
			this.HighTranslucency = serializedTripStep.HighTranslucency;
			this.NetworkSphereId = serializedTripStep.NetworkSphereId;
			this.Arrangement = serializedTripStep.Arrangement;
			this.NetworkArrangement = serializedTripStep.NetworkArrangement;
        }

		/// <summary>
		/// Every other field keeps its default: empty GUIDs, zero vectors, a zoom of 0, view mode 0
		/// and empty strings.
		/// </summary>
		public TripStep(Guid assignedGuid) 
		{
			this.Guid = assignedGuid;
		}

        public Guid Guid { get; private set; }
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
		public string Description
		{
			get => _description;
			set
			{
				if (Encoding.UTF8.GetByteCount(value) > SizeLimitTripStepDescription)
				{
					throw new BadTripException("Setting too long description.");
				}
				_description = value;
			}
		}
		public Guid RaisedMeltetix { get; set; }
		public Guid SelectedMeltetix { get; set; }
		public Guid SelectedGroup { get; set; }
		public Guid Arrangement { get; set; }
        public Guid CategorySet { get; set; }
        public Vector3 CameraLocation { get; set; }
		public Vector3 UpVector { get; set; }
		public float Zoom { get; set; }
		public int ViewMode { get; set; }
		public bool HighTranslucency { get; set; }

		public Guid NetworkArrangement { get; set; }

        public SerializableTripStep Serialize()
        {
			// Creates a fresh serializable object on each call, with a field-for-field match of
			// the loading constructor.
			SerializableTripStep serializableTripStep = new()
			{
				Guid = this.Guid,
				Name = this.Name,
				Description = this.Description,
				SphereId = this.SphereId,
				RaisedMeltetix = this.RaisedMeltetix,
				SelectedMeltetix = this.SelectedMeltetix,
				SelectedGroup = this.SelectedGroup,
				CameraLocation = new(this.CameraLocation),
                UpVector = new(this.UpVector),
				Zoom = this.Zoom,
				ViewMode = this.ViewMode,
				CategorySet = this.CategorySet,
				Arrangement = this.Arrangement,
				HighTranslucency = this.HighTranslucency,
				NetworkSphereId = this.NetworkSphereId,
				NetworkArrangement = this.NetworkArrangement
            };
			
			return serializableTripStep;
        }
    }
}
