/*
 * Holds the slide and cap-container rectangles of the stage, which the constructor reads once from
 * XML, and answers point queries on them. Each lookup scans Slides or LCMContainers in file order,
 * and the first rectangle holding the point, edges included, wins.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using CommonTypesParms;

namespace ContainerManager
{
	/// <summary>
	/// A slide or cap container on the stage: its corner and lengths in microns.
	/// </summary>
	public class stageRegion
	{
		public int id;
		public float x;
		public float y;
		public float width;
		public float height;

		public bool Contains(float px, float py)
		{
			// Edges count as inside: x 100 with width 50 covers 100 through 150, so a point on a
			// shared edge goes to whichever region Find meets first.
			return px >= x && px <= x + width && py >= y && py <= y + height;
		}

		public containerLocation Location()
		{
			containerLocation loc = new containerLocation();
			loc.locationX = x + width / 2;
			loc.locationY = y + height / 2;
			loc.width = width;
			loc.height = height;
			return loc;
		}
	}

	public class containerSerializer
	{
		public stageRegion[] Slides;
		public stageRegion[] LCMContainers;
	}

	/// <summary>
	/// Slides and cap containers on the stage, read from an XML file.
	/// </summary>
	public class containerManager
	{
		private containerSerializer regions;

		public containerManager(string file)
		{
			using(FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
			{
				XmlSerializer serializer = new XmlSerializer(typeof(containerSerializer));
				regions = (containerSerializer)serializer.Deserialize(fs);
			}
		}

		private static stageRegion Find(stageRegion[] list, float x, float y)
		{
			foreach(stageRegion r in list)
				if(r.Contains(x, y)) return r;
			return null;
		}

		public bool GetSlideIDAtPosition(float x, float y, ref int id)
		{
			stageRegion r = Find(regions.Slides, x, y);
			// A miss sets id to 0, so only the return value tells no slide apart from a slide with
			// id 0.
			id = (r == null ? 0 : r.id);
			return r != null;
		}

		public bool GetSlideInfo(int id, ref float x, ref float y, ref float lenX, ref float lenY)
		{
			foreach(stageRegion r in regions.Slides)
			{
				if(r.id == id)
				{
					x = r.x; y = r.y; lenX = r.width; lenY = r.height;
					return true;
				}
			}
			return false;
		}

		public bool PointCrossesRegion(float fromX, float fromY, float toX, float toY)
		{
			// Compares regions by reference: two points in one slide, or both outside every slide,
			// give false, while moving from slide 1 to slide 2 or to open stage gives true. Cap
			// containers are not consulted.
			return Find(regions.Slides, fromX, fromY) != Find(regions.Slides, toX, toY);
		}

		public bool GetLocationAtPoint(float x, float y, ref containerLocation cLocation, ref float Xmax, ref float lenX, ref float Ymax, ref float lenY)
		{
			stageRegion r = Find(regions.Slides, x, y);
			// Slides come first, so a point inside both a slide and a cap container reports the
			// slide.
			if(r == null) r = Find(regions.LCMContainers, x, y);
			if(r == null) return false;
			cLocation = r.Location();
			Xmax = r.x; lenX = r.width; Ymax = r.y; lenY = r.height;
			return true;
		}

		public bool GetLCMContainer(int n, ref containerLocation cLocation)
		{
			foreach(stageRegion r in regions.LCMContainers)
			{
				if(r.id == n)
				{
					cLocation = r.Location();
					return true;
				}
			}
			return false;
		}
	}
}
