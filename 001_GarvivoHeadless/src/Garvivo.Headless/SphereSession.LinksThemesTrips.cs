/*
 * Lets a sphere session link another sphere, embed one as a meltetix, spread its link directions,
 * change its theme and radius, and manage trips. Several operations refuse non-cloud sessions
 * through IsCloud. The methods that change the loaded Thoughts (ArrangeLinks, the two theme
 * setters and SetSphereRadius) call Commit once at the end. Trip methods instead read the stored
 * trip list from MetadataManager, build a Trip copy, change it, and write the serialized result
 * back. Linking and embedding may have to load the other sphere first, so they report through a
 * CompletionCallback with an HttpStatusCode and use BadRequest for rejected input.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.Xna.Framework;
using Garvivo.CloudClient;
using Garvivo.Concepts;
using Garvivo.Processing;

namespace Garvivo.Headless {
	internal sealed partial class SphereSession {
		/// <summary>
		/// A numeric argument is first mapped from a cloud ID to a local sphere ID; a number with
		/// no mapping is passed on unchanged to LoadOrGet. The link direction is computed before
		/// any load starts, from the groups and links present at call time.
		/// </summary>
		public void LinkSphere(string otherSphereIdOrCloud, string nearGroupId, CompletionCallback callback) {
			if (!IsCloud) {
				callback?.Invoke(HttpStatusCode.BadRequest, null);
				return;
			}
			var parent = Loaded;
			if (parent == null) {
				callback?.Invoke(HttpStatusCode.BadRequest, null);
				return;
			}

			// Resolve cloud ID to local sphere ID if needed (only if it's actually a cloud ID)
			var resolvedIdOrCloud = otherSphereIdOrCloud;
			// Only strings that parse as a long are treated as cloud IDs, so a GUID-style local ID
			// skips the lookup.
			if (!string.IsNullOrEmpty(resolvedIdOrCloud) && long.TryParse(resolvedIdOrCloud, out long cloudId)) {
				var localSphereId = MetadataManager.GetSphereIdFromCloudId(cloudId);
				if (!string.IsNullOrEmpty(localSphereId)) {
					resolvedIdOrCloud = localSphereId;
				}
			}

			// Checked after resolution so a cloud ID that maps to this same sphere is also
			// rejected as a self-link.
			if (string.IsNullOrEmpty(resolvedIdOrCloud) || resolvedIdOrCloud == _sphereId) {
				callback?.Invoke(HttpStatusCode.BadRequest, null);
				return;
			}
			// An unparsable or empty nearGroupId becomes null, which makes FreeLinkLocation fall
			// back to a Fibonacci direction.
			Guid? near = Guid.TryParse(nearGroupId, out var g) ? g : (Guid?)null;
			var location = FreeLinkLocation(near);
			// Either sphere being read-only rejects the link. Once AddLink completes, the reverse
			// link is placed whatever code AddLink reported, and only then is the caller's
			// callback run.
			void DoLink(LoadedSphere other) {
				if (other == null || other.ReadOnly || parent.ReadOnly) {
					callback?.Invoke(HttpStatusCode.BadRequest, null);
					return;
				}
				parent.AddLink(other, location, false, (code, data) => {
					PlaceReverseLink(parent, other, location);
					callback?.Invoke(code, data);
				});
			}

			// A sphere already in the parent's Set is linked at once, without going through
			// LoadOrGet.
			if (parent.Set.ContainsKey(resolvedIdOrCloud)) {
				DoLink(parent.Set[resolvedIdOrCloud]);
				return;
			}
			LoadedSphere.LoadOrGet(resolvedIdOrCloud, null, true, (code, data) => {
				if (code != HttpStatusCode.OK || !(data is LoadedSphere other)) {
					callback?.Invoke(code, null);
					return;
				}
				DoLink(other);
			});
		}

		/// <summary>
		/// Mirrors the link so the other sphere points back at the parent, adding the direction to
		/// every arrangement of the other sphere. For example, a location of (0, 2, 0) gives (0,
		/// -1, 0) after normalising. A near-zero location is skipped because it has no direction to
		/// normalise. Any exception is swallowed, so the caller's callback still runs.
		/// </summary>
		private static void PlaceReverseLink(LoadedSphere parent, LoadedSphere other, Vector3 location) {
			try {
				var toParent = -location;
				if (toParent.LengthSquared() < 0.000001f) return;
				toParent.Normalize();

				var otherThoughts = other?.Thoughts;
				if (otherThoughts == null || parent?.Metadata == null) return;

				// Iterates a snapshot of the arrangement keys rather than the live dictionary.
				foreach (var arrId in otherThoughts.Arrangements.Keys.ToList()) {
					otherThoughts.LinkLocationAdd(parent.Metadata.Id, arrId, toParent, true);
				}
			} catch (Exception) {
			}
		}

		public void EmbedSphere(string otherSphereIdOrCloud, string nearGroupId, CompletionCallback callback) {
			if (!IsCloud) {
				callback?.Invoke(HttpStatusCode.BadRequest, null);
				return;
			}
			var parent = Loaded;
			if (parent == null || parent.ReadOnly) {
				callback?.Invoke(HttpStatusCode.BadRequest, null);
				return;
			}
			if (string.IsNullOrEmpty(otherSphereIdOrCloud)) {
				callback?.Invoke(HttpStatusCode.BadRequest, null);
				return;
			}

			Guid? near = Guid.TryParse(nearGroupId, out var ng) ? ng : (Guid?)null;
			void Embed(string localId) {
				// A cloud ID or load that resolves to this sphere itself is rejected here.
				if (string.IsNullOrEmpty(localId) || localId == _sphereId) {
					callback?.Invoke(HttpStatusCode.BadRequest, null);
					return;
				}

				// Get name from metadata
				string name = "";
				// A failing or nameless metadata lookup leaves the name empty, and the meltetix
				// then gets the generic title.
				try {
					var meta = MetadataManager.Get(localId);
					if (meta != null && !string.IsNullOrEmpty(meta.Name)) {
						name = meta.Name;
					}
				} catch {
					// If name fetch fails, use empty string
				}

				try {
					var meltetixId = AddMeltetix(string.IsNullOrEmpty(name) ? "Embedded sphere" : name, null, null, near, "garvivo://sphere/" + localId);
					callback?.Invoke(HttpStatusCode.OK, meltetixId);
				} catch (Exception) {
					callback?.Invoke(HttpStatusCode.InternalServerError, null);
				}
			}

			if (long.TryParse(otherSphereIdOrCloud, out long cloudId)) {
				var localSphereId = MetadataManager.GetSphereIdFromCloudId(cloudId);
				if (!string.IsNullOrEmpty(localSphereId)) {
					Embed(localSphereId);
					return;
				}
				// Cloud ID not in local metadata - load it to get the sphere
				LoadedSphere.LoadOrGet(otherSphereIdOrCloud, null, true, (code, data) => {
					if (code != HttpStatusCode.OK || !(data is LoadedSphere loadedOther)) {
						callback?.Invoke(code, null);
						return;
					}
					// The loaded sphere's metadata ID is the local ID embedded in the reference.
					Embed(loadedOther.Metadata.Id);
				});
				return;
			}

			// Try as local sphere ID first
			if (parent.Set.ContainsKey(otherSphereIdOrCloud) || MetadataManager.Has(otherSphereIdOrCloud)) {
				Embed(otherSphereIdOrCloud);
				return;
			}

			// Try to load as a cloud sphere (might be a cloud ID we don't have locally)
			LoadedSphere.LoadOrGet(otherSphereIdOrCloud, null, true, (code, data) => {
				if (code != HttpStatusCode.OK || !(data is LoadedSphere other)) {
					callback?.Invoke(code, null);
					return;
				}
				Embed(other.Metadata.Id);
			});
		}

		/// <summary>
		/// A near group's location is returned as stored, without normalising, when it is clearly
		/// away from the origin. Otherwise the index counts groups plus existing links plus one.
		/// For example, 3 groups and 2 links give FibonacciSphereDir(6).
		/// </summary>
		public Vector3 FreeLinkLocation(Guid? nearGroupId) {
			if (nearGroupId.HasValue) {
				var nearGroup = CurrentArrangement.Groups.FirstOrDefault(x => x.Guid == nearGroupId.Value);
				if (nearGroup != null && nearGroup.Location.LengthSquared() > 0.0001f) {
					return nearGroup.Location;
				}
			}

			var existing = Thoughts.LinkLocations?.Count ?? 0;
			return FibonacciSphereDir(CurrentArrangement.Groups.Count() + existing + 1);
		}

		/// <summary>
		/// Longitude advances by the golden angle, π(3−√5) ≈ 2.39996 rad, per index. Height y is
		/// the fractional part of (i+0.5)·0.618… mapped onto [−1, 1), and r is the matching circle
		/// radius. For i = 1: y = 0.927·2−1 ≈ 0.854 and r ≈ 0.520, giving about (−0.383, 0.854,
		/// 0.351).
		/// </summary>
		private static Vector3 FibonacciSphereDir(int i) {
			double golden = Math.PI * (3.0 - Math.Sqrt(5.0)) * i;
			double y = ((i + 0.5) * 0.61803398875 % 1.0) * 2.0 - 1.0;
			double r = Math.Sqrt(Math.Max(0, 1.0 - (y * y)));
			var location = new Vector3(
				(float)(Math.Cos(golden) * r),
				(float)y,
				(float)(Math.Sin(golden) * r));
			// Guards normalisation against a zero vector by substituting Vector3.Forward.
			if (location.LengthSquared() < 0.000001f) location = Vector3.Forward;
			location.Normalize();
			return location;
		}

		/// <summary>
		/// Returns how many links were moved; network-direction links are left alone.
		/// SphereDistributor spreads one direction per group plus per link. Each placed group then
		/// claims its nearest unclaimed direction, in group order, and the links take the unclaimed
		/// directions in index order. For example, 2 groups and 3 links give 5 directions, with the
		/// 3 left after the groups' picks going to the links.
		/// </summary>
		public int ArrangeLinks() {
			if (!IsCloud) return 0;

			var links = Thoughts.LinkLocations?.FindAll(o => !o.IsNetworkDirection);
			if (links == null || links.Count == 0) return 0;

			var arrId = CurrentArrangementId;
			var groups = CurrentArrangement.Groups.ToList();

			int total = groups.Count + links.Count;
			var dirs = new Vector3[total];
			new SphereDistributor().Distribute(total, dirs);

			bool[] taken = new bool[total];
			foreach (var g in groups) {
				// A group at the origin claims no slot, leaving one more free direction for the
				// links.
				if (g.Location.LengthSquared() < 0.0001f) continue;
				var want = Vector3.Normalize(g.Location);
				int best = -1;
				float bd = float.MaxValue;
				for (int i = 0; i < total; i++) {
					if (taken[i]) continue;
					var dv = dirs[i] - want;
					float dl = dv.LengthSquared();
					if (dl < bd) {
						bd = dl;
						best = i;
					}
				}
				if (best >= 0) {
					taken[best] = true;
				}
			}

			int ptr = 0;
			for (int li = 0; li < links.Count; li++) {
				while (ptr < total && taken[ptr]) {
					ptr++;
				}
				// Falls back to a Fibonacci direction if the distributor's slots are used up.
				Vector3 dir = ptr < total ? dirs[ptr] : FibonacciSphereDir(groups.Count + li + 1);
				// A zero direction from the distributor would fail Vector3.Normalize, so a
				// Fibonacci direction replaces it.
				if (dir.LengthSquared() < 0.000001f) {
					dir = FibonacciSphereDir(groups.Count + li + 1);
				}
				Thoughts.LinkMove(arrId, links[li], Vector3.Normalize(dir));
				// Marking the slot makes the next link's scan move past it.
				if (ptr < total) taken[ptr] = true;
			}

			Commit();
			return links.Count;
		}

		/// <summary>
		/// Starts from a copy of the current theme, replaces all three colours, clears the surface
		/// texture and marks the scheme non-default before committing.
		/// </summary>
		public bool SetSphereTheme(int backdropR, int backdropG, int backdropB, int sphere1R, int sphere1G, int sphere1B, int sphere2R, int sphere2G, int sphere2B) {
			if (!IsCloud) return false;
			var serializedColors = new SerializableColorScheme(Thoughts.Theme);
			serializedColors.Backdrop = new SerializableColor(new Color(backdropR, backdropG, backdropB));
			serializedColors.Sphere1 = new SerializableColor(new Color(sphere1R, sphere1G, sphere1B));
			serializedColors.Sphere2 = new SerializableColor(new Color(sphere2R, sphere2G, sphere2B));
			serializedColors.SurfaceTexture = "";
			serializedColors.IsDefault = false;
			Thoughts.Theme = new ColorScheme(serializedColors);
			Commit();
			return true;
		}

		/// <summary>
		/// Built‑in sphere themes (same catalogue as the in‑app picker), the available surface textures and this sphere’s current theme.
		/// </summary>
		public object ListThemes() {
			var themes = new List<object>();
			foreach (var t in Defaults.Themes()) {
				themes.Add(new {
					name = t.Name,
					backdrop = new { r = t.Backdrop.Red, g = t.Backdrop.Green, b = t.Backdrop.Blue },
					sphere1 = new { r = t.Sphere1.Red, g = t.Sphere1.Green, b = t.Sphere1.Blue },
					sphere2 = new { r = t.Sphere2.Red, g = t.Sphere2.Green, b = t.Sphere2.Blue },
					surfaceTexture = t.SurfaceTexture ?? ""
				});
			}
			// The current theme is null when no sphere is open. Built-in themes expose
			// Red/Green/Blue, while the loaded scheme exposes R/G/B.
			var loaded = Thoughts == null ? null : Thoughts.Theme;
			return new {
				themes = themes,
				surfaceTextures = SurfaceTextureNames,
				current = loaded == null ? null : new {
					name = loaded.Name,
					backdrop = new { r = loaded.Backdrop.R, g = loaded.Backdrop.G, b = loaded.Backdrop.B },
					sphere1 = new { r = loaded.Sphere1.R, g = loaded.Sphere1.G, b = loaded.Sphere1.B },
					sphere2 = new { r = loaded.Sphere2.R, g = loaded.Sphere2.G, b = loaded.Sphere2.B },
					surfaceTexture = loaded.SurfaceTexture ?? ""
				}
			};
		}

		/// <summary>
		/// Has three outcomes. True with null means the texture is left unchanged. True with an
		/// empty string means the texture is cleared. True with a catalogue name means a match.
		/// False means no catalogue name matched.
		/// </summary>
		private static bool ResolveSurfaceTexture(string reference, out string resolved) {
			resolved = null;
			if (reference == null) return true; // not provided → leave unchanged
			string s = reference.Trim();
			if (s.Length == 0 || IsClearRef(s)) { resolved = ""; return true; } // none
			string want = NormaliseTextureName(s);
			foreach (var name in SurfaceTextureNames) {
				string norm = NormaliseTextureName(name);
				// The "planets " prefix lets a bare number match. For example, "6" normalises to
				// "6", and "Planets 6.jpg" normalises to "planets 6", which equals "planets " +
				// "6".
				if (norm == want || norm == "planets " + want) { resolved = name; return true; }
			}
			return false;
		}

		/// <summary>Lower-case, compress spaces, strip any file extension — so "planets_6" ≈ "Planets 6.jpg" ≈ "6".</summary>
		private static string NormaliseTextureName(string s) {
			// The ".jpg" removal is an exact, case-sensitive replace done before lower-casing, and
			// hyphens and underscores become spaces.
			string t = s.Replace(".jpg", "").Replace("_", " ").Replace("-", " ").Trim().ToLowerInvariant();
			while (t.Contains("  ")) t = t.Replace("  ", " ");
			return t;
		}

		/// <summary>
		/// Applies a named preset first, so any explicit colours given in the same call override
		/// it. Each colour is applied only when all three of its components are given. Nothing is
		/// stored when the theme name or texture is unknown, because Commit runs only after every
		/// check passes.
		/// </summary>
		public bool SetTheme(string themeName, int? backdropR, int? backdropG, int? backdropB, int? sphere1R, int? sphere1G, int? sphere1B, int? sphere2R, int? sphere2G, int? sphere2B, string surfaceTexture, out string error) {
			error = null;
			if (Thoughts == null) {
				error = "no sphere open";
				return false;
			}

			var cur = new SerializableColorScheme(Thoughts.Theme);

			if (!string.IsNullOrWhiteSpace(themeName)) {
				SerializableColorScheme match = null;
				foreach (var t in Defaults.Themes()) {
					if (string.Equals(t.Name, themeName.Trim(), StringComparison.OrdinalIgnoreCase)) {
						match = t;
						break;
					}
				}
				if (match == null) {
					error = "unknown theme: " + themeName;
					return false;
				}
				// The preset becomes the base, discarding the sphere's current colours and
				// texture.
				cur = new SerializableColorScheme(new ColorScheme(match));
			}

			if (backdropR.HasValue && backdropG.HasValue && backdropB.HasValue) {
				cur.Backdrop = new SerializableColor(new Color(backdropR.Value, backdropG.Value, backdropB.Value));
			}
			if (sphere1R.HasValue && sphere1G.HasValue && sphere1B.HasValue) {
				cur.Sphere1 = new SerializableColor(new Color(sphere1R.Value, sphere1G.Value, sphere1B.Value));
			}
			if (sphere2R.HasValue && sphere2G.HasValue && sphere2B.HasValue) {
				cur.Sphere2 = new SerializableColor(new Color(sphere2R.Value, sphere2G.Value, sphere2B.Value));
			}
			// The colours changed above sit only in the local copy, so rejecting here leaves the
			// sphere's theme untouched.
			if (!ResolveSurfaceTexture(surfaceTexture, out var tex)) {
				error = "unknown surface texture: " + surfaceTexture;
				return false;
			}
			if (tex != null) {
				cur.SurfaceTexture = tex;
			}
			cur.IsDefault = false;

			Thoughts.Theme = new ColorScheme(cur);
			Commit();
			return true;
		}

		public bool SetSphereRadius(float radius, out string error) {
			error = null;
			var arr = CurrentArrangement;
			if (arr == null) {
				error = "no sphere open";
				return false;
			}
			// Needed because NaN fails both range comparisons and would otherwise pass the limit
			// check.
			if (float.IsNaN(radius) || float.IsInfinity(radius)) {
				error = "radius must be a number";
				return false;
			}
			if (radius < Arrangement.LimitMinRadius || radius > Arrangement.LimitMaxRadius) {
				error = "radius must be between " + Arrangement.LimitMinRadius + " and " + Arrangement.LimitMaxRadius;
				return false;
			}
			arr.SetRadius(radius);
			Commit();
			return true;
		}

		/// <summary>
		/// Replaces each component within 0.001 of zero with +0.001; a small negative value such as
		/// −0.0005 also becomes +0.001.
		/// </summary>
		private static Vector3 NonZero(Vector3 v) {
			if (System.Math.Abs(v.X) < 0.001f) v.X = 0.001f;
			if (System.Math.Abs(v.Y) < 0.001f) v.Y = 0.001f;
			if (System.Math.Abs(v.Z) < 0.001f) v.Z = 0.001f;
			return v;
		}

		// Comfortable default camera distance for a step's "wide"/"neighbourhood"
		// framing, as a multiple of the sphere radius (smaller = closer in). Env-overridable:
		// GARVIVO_TRIP_ZOOM_OVERVIEW (default 0.65) and GARVIVO_TRIP_ZOOM_BRIDGE (default 0.75).
		private static float TripZoomFrac(string env, float def) {
			var s = Environment.GetEnvironmentVariable(env);
			if (string.IsNullOrWhiteSpace(s)) return def;
			// Parsing uses the invariant culture, so "0.7" reads the same under any locale. Values
			// outside the open range (0.05, 4) fall back to the default.
			if (float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) && v > 0.05f && v < 4f) return v;
			return def;
		}

		/// <summary>
		/// Stores a new trip with a fresh GUID, named "Journey" when no name is given, and returns
		/// that GUID as a string. No IsCloud check applies here.
		/// </summary>
		public string CreateTrip(string name) {
			var trip = new Trip(Guid.NewGuid()) { Name = string.IsNullOrWhiteSpace(name) ? "Journey" : name };
			MetadataManager.AddTrip(trip.Serialize());
			return trip.Guid.ToString();
		}

		/// <summary>
		/// Returns false without saving when the trip is unknown or a network sphere cannot be
		/// resolved. The arrangement ID is honoured only if this sphere has it; otherwise the
		/// current arrangement is used.
		/// </summary>
		public bool AddTripStep(string tripId, string description, string arrangementId, string focusGroupId,
				string focusMeltetixId, string name, string framing, float comfortableZoom = 88f,
				string networkSphereId = null, string networkArrangementId = null, float? zoomOverride = null) {
			if (!IsCloud) return false;
			if (!Guid.TryParse(tripId, out var tg)) return false;
			var stored = MetadataManager.GetTripsList().Find(o => o.Guid == tg);
			if (stored == null) return false;

			var th = Thoughts;
			var arr = CurrentArrangementId;
			if (!string.IsNullOrEmpty(arrangementId) && Guid.TryParse(arrangementId, out var ag) && th.Arrangements.ContainsKey(ag)) arr = ag;
			var radius = th.Arrangements[arr].Radius;

			float overviewFrac = TripZoomFrac("GARVIVO_TRIP_ZOOM_OVERVIEW", 0.65f);
			float bridgeFrac = TripZoomFrac("GARVIVO_TRIP_ZOOM_BRIDGE", 0.75f);
			float zoom = comfortableZoom;
			int viewMode = 1;
			bool framingMeltetix = false, framingGroup = false;
			// With comfortableZoom 88 and radius 100, "group" gives 74.8, "wide" gives 65, and
			// "neighbourhood" gives 75 with view mode 2. An unknown framing is treated as "group".
			switch ((framing ?? "group").Trim().ToLowerInvariant()) {
				case "meltetix": zoom = comfortableZoom; framingMeltetix = true; break;
				case "group": zoom = comfortableZoom * 0.85f; framingGroup = true; break;
				case "wide": case "overview": zoom = radius * overviewFrac; break;
				case "neighbourhood": case "neighborhood": zoom = radius * bridgeFrac; viewMode = 2; break;
				default: zoom = comfortableZoom * 0.85f; framingGroup = true; break;
			}

			Guid fg = Guid.Empty, ft = Guid.Empty, ftMeltetix = Guid.Empty;
			// A meltetix is raised only under meltetix framing. Otherwise a valid group ID wins,
			// and a meltetix ID alone becomes the selected meltetix.
			if (framingMeltetix && !string.IsNullOrEmpty(focusMeltetixId) && Guid.TryParse(focusMeltetixId, out var tco)) ftMeltetix = tco;
			else if (!string.IsNullOrEmpty(focusGroupId) && Guid.TryParse(focusGroupId, out var fgo)) fg = fgo;
			else if (!string.IsNullOrEmpty(focusMeltetixId) && Guid.TryParse(focusMeltetixId, out var fto)) ft = fto;

			var focusMarker = ftMeltetix != Guid.Empty ? ftMeltetix : (fg != Guid.Empty ? fg : ft);
			if (framingGroup) {
				// Group framing lets GroupFitZoom replace the preset zoom when it can compute a
				// fit.
				var fit = GroupFitZoom(arr, focusMarker, comfortableZoom);
				if (fit.HasValue) zoom = fit.Value;
			}
			// A positive override beats the framing zoom, but a network step below replaces it
			// again.
			if (zoomOverride.HasValue && zoomOverride.Value > 0f) zoom = zoomOverride.Value;

			var loc = StepCameraLocation(arr, focusMarker, zoom);
			var up = StepUpVector(loc);
			// The default name numbers the step after the trip's existing steps, so a trip with 2
			// steps gets "Step 3".
			var step = new TripStep(Guid.NewGuid()) {
				Name = string.IsNullOrEmpty(name) ? "Step " + (stored.TripSteps.Count + 1) : name,
				Description = description ?? "",
				SphereId = _sphereId,
				Arrangement = arr,
				CategorySet = th.CurrentCategorySet.Guid,
				Zoom = zoom,
				ViewMode = viewMode,
				CameraLocation = loc,
				UpVector = up
			};
			if (ftMeltetix != Guid.Empty) step.RaisedMeltetix = ftMeltetix;
			else if (fg != Guid.Empty) step.SelectedGroup = fg;
			else if (ft != Guid.Empty) step.SelectedMeltetix = ft;

			if (!string.IsNullOrEmpty(networkSphereId)) {
				string nsid = networkSphereId;
				// A numeric network ID must map to a local sphere, and any other ID must exist in
				// metadata; otherwise the step is not added.
				if (long.TryParse(networkSphereId, out long nCloud)) {
					nsid = MetadataManager.GetSphereIdFromCloudId(nCloud);
					if (string.IsNullOrEmpty(nsid)) return false;
				} else if (MetadataManager.Get(nsid) == null) {
					return false;
				}
				step.NetworkSphereId = nsid;
				if (!string.IsNullOrEmpty(networkArrangementId) && Guid.TryParse(networkArrangementId, out var nag))
					step.NetworkArrangement = nag;
				// Network steps always use view mode 2 at the bridge distance, and the camera is
				// recomputed for that zoom.
				step.ViewMode = 2;
				step.Zoom = radius * bridgeFrac;
				step.CameraLocation = StepCameraLocation(arr, focusMarker, step.Zoom);
			}

			// The stored record is copied into a Trip, the step is appended, and the whole trip is
			// written back through EditTrip.
			var t = new Trip(stored);
			t.AddTripStep(step);
			MetadataManager.EditTrip(t.Serialize());
			return true;
		}

		public object ListTrips() {
			var list = MetadataManager.GetTripsList();
			return new {
				count = list.Count,
				trips = list.ConvertAll<object>(t => new { id = t.Guid.ToString(), name = t.Name, steps = t.TripSteps.Count })
			};
		}

		/// <summary>
		/// Returns null for an unparsable or unknown trip ID. Empty GUIDs and empty sphere IDs come
		/// out as null rather than empty values.
		/// </summary>
		public object GetTrip(string tripId) {
			if (!Guid.TryParse(tripId, out var tg)) return null;
			var stored = MetadataManager.GetTripsList().Find(o => o.Guid == tg);
			if (stored == null) return null;
			return new {
				id = stored.Guid.ToString(),
				name = stored.Name,
				steps = stored.TripSteps.ConvertAll<object>(s => new {
					name = s.Name,
					description = s.Description,
					sphereId = string.IsNullOrEmpty(s.SphereId) ? null : s.SphereId,
					networkSphereId = string.IsNullOrEmpty(s.NetworkSphereId) ? null : s.NetworkSphereId,
					arrangement = s.Arrangement.ToString(),
					selectedGroup = s.SelectedGroup == Guid.Empty ? null : s.SelectedGroup.ToString(),
					selectedMeltetix = s.SelectedMeltetix == Guid.Empty ? null : s.SelectedMeltetix.ToString(),
					raisedMeltetix = s.RaisedMeltetix == Guid.Empty ? null : s.RaisedMeltetix.ToString(),
					zoom = s.Zoom,
					viewMode = s.ViewMode
				})
			};
		}

		public bool DeleteTrip(string tripId) {
			if (!Guid.TryParse(tripId, out var tg)) return false;
			var rec = MetadataManager.GetTripsList().Find(o => o.Guid == tg);
			if (rec == null) return false;
			MetadataManager.DeleteTrip(rec);
			return true;
		}

		public bool RenameTrip(string tripId, string name) {
			// Only null or empty names are rejected; a whitespace-only name is accepted as given.
			if (string.IsNullOrEmpty(name) || !Guid.TryParse(tripId, out var tg)) return false;
			var rec = MetadataManager.GetTripsList().Find(o => o.Guid == tg);
			if (rec == null) return false;
			MetadataManager.EditTrip(new Trip(rec) { Name = name }.Serialize());
			return true;
		}

		/// <summary>
		/// Rewrites the stored trip with only the Public flag changed, returning false for an
		/// unparsable or unknown ID.
		/// </summary>
		public bool SetTripPublic(string tripId, bool isPublic) {
			if (!Guid.TryParse(tripId, out var tg)) return false;
			var rec = MetadataManager.GetTripsList().Find(o => o.Guid == tg);
			if (rec == null) return false;
			MetadataManager.EditTrip(new Trip(rec) { Public = isPublic }.Serialize());
			return true;
		}
	}
}
