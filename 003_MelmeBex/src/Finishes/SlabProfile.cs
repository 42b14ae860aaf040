	/*
	 * Builds the usable floor outline, slab top, ceiling and beam list for one apartment and logs
	 * each result. Build flattens and simplifies the input loops, gathers nearby pieces once into
	 * Cercanas, then runs DetectSlab, CarveSlabs, DetectCeiling and DetectBeams in that order on
	 * the same instance. ZLosa from DetectSlab is the reference height for every later step, and
	 * CarveSlabs may replace Partes and Poligonos before beams are searched part by part. Heights
	 * come from vertical rays through piece solids at interior sample points. Lengths are in feet,
	 * so metric thresholds are written as metres divided by 0.3048.
	 */
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using App.Resources;
	using Autodesk.Revit.DB;


	namespace Finishes
	{
		/// <summary>Perfil de un depto: losa, techo, planta útil y vigas.</summary>
		sealed internal class SlabProfile
		{
			/// <summary>Ancho mínimo (2·área/perímetro) de la cara inferior de una viga: 2 mm.</summary>
			public const double AsomoMinimo = 0.006561679790026247;

			/// <summary>Cara superior de la losa.</summary>
			public double ZLosa;

			/// <summary>Cierto si se encontró la losa o si no se buscó.</summary>
			public bool LosaEncontrada;

			/// <summary>Cara inferior del cielo más bajo de los detectados hacia arriba.</summary>
			public double? ZTecho;

			/// <summary>Diferencia entre el techo más alto y el más bajo detectados.</summary>
			public double DispersionTecho;

			/// <summary>Tope estimado cuando no se encuentra techo: losa más altura libre.</summary>
			public double ZTopeSinTecho;

			/// <summary>Componentes de la planta útil.</summary>
			public List<List<CurveLoop>> Partes = new List<List<CurveLoop>>();

			/// <summary>Polígonos de los contornos de la planta.</summary>
			public List<IReadOnlyList<Point2D>> Poligonos = new List<IReadOnlyList<Point2D>>();

			/// <summary>Todos los contornos de las partes.</summary>
			public List<CurveLoop> Contornos
			{
				// Builds a new flattened list on every read, so adding to or removing from it
				// leaves Partes unchanged.
				get { return Partes.SelectMany(p => p).ToList(); }
			}

			/// <summary>Datos de entrada del depto.</summary>
			public SlabSpec Entrada = null;

			/// <summary>Esquina mínima de la huella del depto.</summary>
			public XYZ MinPlanta = XYZ.Zero;

			/// <summary>Esquina máxima de la huella del depto.</summary>
			public XYZ MaxPlanta = XYZ.Zero;

			/// <summary>
			/// Filled once in Build; it is the only pool of pieces that the detectors search.
			/// </summary>
			public List<ElementBounds> Cercanas = new List<ElementBounds>();
			/// <summary>
			/// Ends up sorted by ascending bottom height, then by descending area.
			/// </summary>
			public List<PieceVolume> Vigas = new List<PieceVolume>();

			/// <summary>Construye el perfil del depto; null si no queda contorno.</summary>
			public static SlabProfile Build(SlabSpec entrada, PieceCollector coleccion, bool buscarLosa, double tolerancia)
			{
				var perfil = new SlabProfile() {Entrada = entrada};
				// Each input loop is moved to elevation 0 and simplified with the tolerance before
				// normalization, so all later plan work is two-dimensional.
				var contornos = SolidBuilder.NormalizeLoops(System.Linq.Enumerable.Select(entrada.Contorno, e => SolidBuilder.SimplifyLoop(SolidBuilder.MoveLoopToElevation(e, 0), tolerancia)));
				// When normalization leaves no loop, null is returned before any piece is
				// collected.
				if (contornos.Count == 0) return null;
				// Starts as a single part; CarveSlabs may later split it into several.
				perfil.Partes.Add(contornos);
				perfil.Poligonos = SolidBuilder.LoopsToPointLists(contornos);
				var puntos = System.Linq.Enumerable.ToList(System.Linq.Enumerable.SelectMany(perfil.Poligonos,
					x => x));
				perfil.MinPlanta = new XYZ(puntos.Min(x => x.X), puntos.Min(y => y.Y), 0);
				    perfil.MaxPlanta = new XYZ(puntos.Max(x => x.X), puntos.Max(y => y.Y), 0);
				var margen = 1.0; //margen alrededor de la huella
				// The search box pads the footprint by one foot on each side and spans from 2 m
				// below the base to 12 m above it. For ZBase = 0 that is Z from about -6.56 to
				// 39.37 ft.
				perfil.Cercanas = coleccion.GetPiecesInBounds(new XYZ(perfil.MinPlanta.X - margen, perfil.MinPlanta.Y - margen, entrada.ZBase - 2.0 / 0.3048),
					new XYZ(perfil.MaxPlanta.X + margen, perfil.MaxPlanta.Y + margen, entrada.ZBase + 12.0 / 0.3048));
				var interiores = SolidBuilder.GenerateInteriorPoints(perfil.Poligonos, 6);
				// The order matters: carving and ceiling detection measure from ZLosa, and beam
				// detection needs the carved parts and the top.
				perfil.DetectSlab(interiores, buscarLosa);
				perfil.CarveSlabs(tolerancia);
				perfil.DetectCeiling(interiores);
				// AlturaLibre is used only when strictly between 0.5 m and 8 m; zero, negative or
				// larger values fall back to the constant.
				var altura = entrada.AlturaLibre > 0.5 / 0.3048 && entrada.AlturaLibre < 8.0 / 0.3048 ? entrada.AlturaLibre : 11.48293963254593;
				perfil.ZTopeSinTecho = perfil.ZLosa + altura;
				perfil.DetectBeams();   //vigas al final: dependen de todo
				return perfil;
			}
			
			/// <summary>Losa: la cara superior más alta cerca de la base del depto.</summary>
			private void DetectSlab(List<Point2D> puntos, bool buscar)
			{
				// ZLosa defaults to the base, so later steps still have a reference when no slab
				// is found or the search is skipped.
				ZLosa = Entrada.ZBase;
				if (!buscar) { LosaEncontrada = true; return; }   //no se busca la losa
				// Accepted tops lie between 0.4 m below the base and 0.1 ft above it.
				var tope = Entrada.ZBase + 0.1;
				var fondo = Entrada.ZBase - 0.4 / 0.3048;
				var mejor = double.NegativeInfinity;
				foreach (var pieza in Cercanas.Where(c => c.Clase == PieceClass.Losa && c.Min.Z < tope &&
				                                      c.Max.Z > fondo))
				{
					foreach (var punto in puntos)
					{
						if (!pieza.IsNearBox(punto.X, punto.Y, 0)) continue;  //punto cerca de la losa
						// Each ray runs from 1.5 m below to 1 m above the base, and only the upper
						// end of each solid interval is used.
						foreach (var (abajo, arriba) in SolidBuilder.GetVerticalIntervals(pieza.Solidos, punto.X, punto.Y,
							         Entrada.ZBase - 1.5 / 0.3048, Entrada.ZBase + 1.0 / 0.3048))
						{
							var z = arriba;
							// Example: interval tops at ZBase-0.3 and ZBase+0.05 give ZBase+0.05,
							// while a top at ZBase+0.2 is above tope and is ignored.
							if (z <= tope && z >= fondo && z > mejor) mejor = z;   //la más alta cerca
						}
					}
				}

				// No hit at any point leaves ZLosa at ZBase with LosaEncontrada false.
				if (double.IsNegativeInfinity(mejor))
				{
					LosaEncontrada = false;
					FileLogger.LogWarning(StringTable.LookupString6322() + Entrada.Etiqueta + StringTable.LookupString6323(), StringTable.LookupString6324());
				}
				else
				{
					LosaEncontrada = true;
					ZLosa = mejor;
					// Multiplying by 30.48 logs the height in centimetres.
					FileLogger.LogInfo(string.Format(StringTable.LookupString6325(), Entrada.Etiqueta, ZLosa * 30.48), StringTable.LookupString6324());
				}
			}

			/// <summary>Techo: cara inferior de la losa más baja sobre cada punto.</summary>
			private void DetectCeiling(List<Point2D> puntos)
			{
				var desde = ZLosa + 0.5 / 0.3048; //ignora lo que quede a menos de 50 cm sobre la losa
				var hasta = ZLosa + 10.0 / 0.3048;
				var techos = new List<double>();
				foreach (var punto in puntos)
				{
					var menor = double.PositiveInfinity;
					// Only slabs whose top is above the search start and whose box is near the
					// point are cast against.
					foreach (var pieza in Cercanas.Where(q => q.Clase == PieceClass.Losa && q.Max.Z > desde && q.IsNearBox(punto.X, punto.Y, 0)))
					{
						foreach (var (abajo, arriba) in SolidBuilder.GetVerticalIntervals(pieza.Solidos, punto.X, punto.Y, desde, hasta))
						{
							var z = abajo;
							// Bottoms at or just above the ray start are skipped, so only slab
							// undersides higher up count.
							if (z > desde + 1e-6 && z < menor) menor = z;
						}
					}
					// Points with no slab overhead add nothing, so the ceiling may rest on only
					// some sample points.
					if (!double.IsPositiveInfinity(menor)) techos.Add(menor);
				}

				if (techos.Count == 0)
				{
					FileLogger.LogWarning(StringTable.LookupString6326() + Entrada.Etiqueta + StringTable.GetString5366(), StringTable.LookupString6327());
					// ZTecho stays null, and DetectBeams then uses ZTopeSinTecho.
					return;
				}

				ZTecho = techos.Min();
				DispersionTecho = techos.Max() - techos.Min();
				// The spread is added to the message only when it exceeds 0.05 ft.
				FileLogger.LogInfo(string.Format(StringTable.LookupString6328(), Entrada.Etiqueta, ZTecho.Value * 30.48) + (DispersionTecho > 0.05 ? string.Format(StringTable.LookupString6329(), DispersionTecho * 30.48) : StringTable.GetCachedString1038()), StringTable.LookupString6327());
			}

			/// <summary>Recorta de la planta las losas que atraviesan la franja entre 90 y 110 cm sobre la losa.</summary>
			private void CarveSlabs(double tolerancia)
			{
				var z0 = ZLosa + 0.9 / 0.3048;
				var alto = 0.2 / 0.3048;
				// Only Partes[0] is extruded; at this stage it is the only part.
				var solido = SolidBuilder.ExtrudeLoops(Partes[0], z0, alto);
				if (solido == null) return;
				var recortado = false;
				foreach (var pieza in Cercanas.Where(q => q.Clase == PieceClass.Losa && q.Min.Z < z0 + alto && q.Max.Z > z0))
				{
					foreach (var s in pieza.Solidos)
					{
						var comun = SolidBuilder.ApplyBoolean(solido, s, BooleanOperationsType.Intersect);
						// The threshold is 1 cm² of section times the band height, so overlaps
						// thinner than that are skipped.
						if (comun == null || comun.Volume < 0.0010763910416709721 * alto) continue; //menos de 1 cm² de sección
						// The whole slab solid is subtracted, not just the overlap.
						solido = SolidBuilder.ApplyBoolean(solido, s, BooleanOperationsType.Difference);
						recortado = true;
						FileLogger.LogInfo(string.Format(StringTable.LookupString6330(), pieza.Elemento.Id, Entrada.Etiqueta), StringTable.LookupString6331());
					}
				}
				// When nothing was cut, the original outline and polygons are kept.
				if (!recortado || solido == null) return; //nada que recortar
				// Each group of top-face loops becomes a separate part, flattened back to
				// elevation 0.
				var partes = SolidBuilder.GetTopFaceLoops(solido, tolerancia).Select(g => SolidBuilder.MoveLoopsToElevation(g, 0)).ToList();
				if (partes.Count == 0) return;
				Partes = partes;
				// Poligonos is rebuilt from all parts so it matches the carved outline.
				Poligonos = SolidBuilder.LoopsToPointLists(Contornos);
			}

			/// <summary>Vigas: caras inferiores de vigas dentro del claro entre losa y techo.</summary>
			private void DetectBeams()
			{
				var tope = ZTecho ?? ZTopeSinTecho;
				// The clear space starts 1 cm above the slab top.
				var piso = ZLosa + 0.01 / 0.3048;
				// A gap under 0.3 ft yields no beams and leaves Vigas empty.
				if (tope - piso < 0.3) return;  //no queda claro
				foreach (var parte in Partes)
				{
					var claro = SolidBuilder.ExtrudeLoops(parte, piso, tope - piso);   //volumen del claro entre losa y tope
					if (claro == null) continue;
					var caja = claro.GetBoundingBox();
					// The box corners are mapped through its transform to model coordinates before
					// the overlap test.
					var minP = caja.Transform.OfPoint(caja.Min);
					var maxP = caja.Transform.OfPoint(caja.Max);
				foreach (var pieza in Cercanas.Where(q => q.Clase == PieceClass.Viga &&
				                                      q.IntersectsBox(minP, maxP)))    //vigas que tocan la caja del claro
				{
					foreach (var s in pieza.Solidos)
					{
						var comun = SolidBuilder.ApplyBoolean(s, claro, BooleanOperationsType.Intersect);   //parte de la viga dentro del claro
						if (comun == null || comun.Volume < 1e-4) continue;
						var cajaComun = comun.GetBoundingBox();
						// Because the solid is clipped to the clear space, this top is never above
						// the ceiling used.
						var zTope = cajaComun.Transform.OfPoint(cajaComun.Max).Z; //cara de arriba de la viga
						foreach (var cara in comun.Faces)
						{
							var plana = cara as PlanarFace;
							// Only faces whose normal points almost straight down (Z at most
							// -0.999) are beam undersides.
							if (plana == null || plana.FaceNormal.Z > -0.999) continue;   //solo caras hacia abajo
							// Faces at the floor of the clear space are cut faces of the
							// extrusion, not beam bottoms.
							if (plana.Origin.Z < piso + 0.0001) continue;                //ignora caras al nivel del piso del claro
							var huella = SolidBuilder.NormalizeLoops(((Face) plana).GetEdgesAsCurveLoops().Select(l => SolidBuilder.MoveLoopToElevation(l, 0)));
							if (huella.Count == 0) continue;
							var poligonos = SolidBuilder.LoopsToPointLists(huella);
							var area = poligonos.Sum(p => GeometryUtils.SignedArea(p));
							var perimetro = poligonos.Sum(p => Perimeter(p));
							if (area < 0.002 || perimetro <= 0) continue;    //casi sin área: no es viga
							// For a long thin rectangle w by L, 2wL/(2(w+L)) is close to w. A face
							// 0.3 by 1 ft gives 0.6/2.6, about 0.23 ft, which passes.
							if (2 * area / perimetro < AsomoMinimo) continue; //ancho mínimo
							// Each qualifying face adds its own entry, so one beam piece can
							// appear several times.
							Vigas.Add(new PieceVolume() {Pieza = pieza, ZFondo = plana.Origin.Z, ZTope = zTope, Huella = huella, Poligonos = poligonos, Area = area});
						}
					}
				}
				}
				Vigas = System.Linq.Enumerable.ToList(Vigas.OrderBy(v => v.ZFondo).ThenByDescending(v => v.Area));
				if (Vigas.Count > 0) FileLogger.LogInfo(string.Format(StringTable.LookupString6332(), Entrada.Etiqueta, Vigas.Count), StringTable.LookupString6333());
			}

			/// <summary>Perímetro de un polígono cerrado.</summary>
			private static double Perimeter(IReadOnlyList<Point2D> poligono)
			{
				var total = 0.0;
				// The modulo joins the last vertex back to the first; an empty or one-point
				// polygon gives 0.
				for (var i = 0; i < poligono.Count; i++) total += (poligono[(i + 1) % poligono.Count] - poligono[i]).Largo;
				return total;
			}
		}

		/// <summary>Punto o vector 2D en planta.</summary>
		public readonly struct Point2D
		{
			public readonly double X, Y;
			public Point2D(double x, double y) { X = x; Y = y; }
			public static Point2D operator +(Point2D a, Point2D b) { return new Point2D(a.X + b.X, a.Y + b.Y); }
			public static Point2D operator -(Point2D a, Point2D b) { return new Point2D(a.X - b.X, a.Y - b.Y); }
			public static Point2D operator *(Point2D a, double b) { return new Point2D(a.X * b, a.Y * b); }
			public double Largo { get { return System.Math.Sqrt(X * X + Y * Y); } }
			/// <summary>Vector unitario en la misma dirección; cero si el vector es nulo.</summary>
			public Point2D Normalized() { var n = Largo; return n < 1e-12 ? new Point2D(0, 0) : new Point2D(X / n, Y / n); }
			/// <summary>
			/// Rotates 90° counterclockwise: (1,0) becomes (0,1).
			/// </summary>
			public Point2D PerpendicularLeft() { return new Point2D(-Y, X); }
			/// <summary>
			/// Rotates 90° clockwise: (1,0) becomes (0,-1).
			/// </summary>
			public Point2D PerpendicularRight() { return new Point2D(Y, -X); }
		}
	}
