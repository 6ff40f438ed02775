/*
 * Scatters a jigsaw's pieces around the mask area. The constructor shuffles a copy of the pieces
 * and marks the padded mask rectangle as occupied in a grid of 8-unit cells. Randomize places edge
 * pieces first, then interior pieces, each through PutPiece. PutPiece walks an outward spiral
 * until the piece's footprint lands on free cells, then claims them. The spiral state r and a
 * persists between calls, so each piece resumes where the last one stopped. Unless blind, touches
 * stay disabled until the latest fade-in animation has ended.
 */
using UnityEngine;
using System;

public class JigsawRandomizePieces {
	public JigsawRandomizePieces(Jigsaw jigsaw) {
		if (GamePrefs.autorotateAllHelper) {
			Jigsaw.instance.usedHelpers |= (int)GamePrefs.Helpers.AutoRotateAll;
		}

		// Adding 64 pads the mask by 32 units on each side.
		maskWidth = jigsaw.mask.width + 64;
		maskHeight = jigsaw.mask.height + 64;
		pieces = new Piece[jigsaw.pieces.Length];
		Array.Copy(jigsaw.pieces, pieces, jigsaw.pieces.Length);
		for (int i = pieces.Length - 1; i > 0; i--) {
			// Fisher-Yates shuffle: each piece swaps with a random one at or before it.
			int k = UnityEngine.Random.Range(0, i + 1);
			Piece p = pieces[i]; pieces[i] = pieces[k]; pieces[k] = p;
		}


		// Cells are 8 units with a 512 offset, so each axis covers coordinates -4096 to 4095.
		table = new bool[1024, 1024];
		// With maskWidth 1064, x runs from -532 to 532 in steps of 8, marking the whole padded
		// rectangle.
		for (int x = -maskWidth / 2; x <= maskWidth / 2; x += 8) {
			for (int y = -maskHeight / 2; y <= maskHeight / 2; y += 8) {
				Set(x, y);
			}
		}
	}

	private void Set(int x, int y) {
		// The arithmetic shift floors negative values, so x = -1 maps to cell 511 and x = 0 maps
		// to cell 512.
		table[(x >> 3) + 512, (y >> 3) + 512] = true;
	}

	private bool Get(int x, int y) {
		return table[(x >> 3) + 512, (y >> 3) + 512];
	}

	public static void RandomizePieces(Jigsaw jigsaw, Action onComplete = null) {
		new JigsawRandomizePieces(jigsaw).Randomize(onComplete);
	}

	public void Randomize(Action onComplete = null) {
		var randomAngle = !GamePrefs.autorotateAllHelper;
		var blind = GameWindow.instance.argument.Get<string>(5) == "blind";

		if (!blind) {
			GKTouchManager.DisableAllTouches();
		}

		r = 384;
		a = 0;

		// More pieces give faster animations: 100 pieces give 0.5, and 500 pieces give 0.1, which
		// is clamped to 0.2.
		timeScale = Mathf.Clamp(50f / pieces.Length, 0.2f, 0.5f);
		time = 0f;
		var duration = 1f;

		Jigsaw.instance.SortPieces();
		foreach (var piece in pieces) {
			if (piece.isEdge) {
				piece.opacity = 0f;
				duration = Mathf.Max(duration, PutPiece(piece, blind, randomAngle));
				// Each piece starts 3/n seconds after the previous one, so all pieces start within
				// about 3 seconds.
				time += 2f / (pieces.Length / 1.5f);
			}
		}
		foreach (var piece in pieces) {
			if (!piece.isEdge) {
				piece.opacity = 0f;
				duration = Mathf.Max(duration, PutPiece(piece, blind, randomAngle));
				time += 2f / (pieces.Length / 1.5f);
			}
		}

		if (!blind) {
			// duration is the largest end time returned by PutPiece.
			GKTween.Delay(duration, GKTouchManager.EnableAllTouches).Tags("jigsaw-game").Start();
			if (onComplete != null) {
				GKTween.Delay(duration, onComplete).Tags("jigsaw-game").Start();
			}
		} else if (onComplete != null) {
			onComplete();
		}
	}

	private float PutPiece(Piece piece, bool blind, bool randomAngle) {
		// Scaling by 100 converts mesh bounds into grid units.
		float px = piece.pieceMesh.bounds.center.x * 100f;
		float py = piece.pieceMesh.bounds.center.y * 100f;
		float pw = piece.pieceMesh.bounds.size.x * 100f;
		float ph = piece.pieceMesh.bounds.size.y * 100f;

		int x0 = (int)(-pw / 2f + px);
		int x1 = (int)(pw / 2f + px);
		int y0 = (int)(-ph / 2f + py);
		int y1 = (int)(ph / 2f + py);

		float ang = randomAngle ? UnityEngine.Random.Range(-180, 180) : 0;

		while (true) {
			var tx = (int)(Mathf.Cos(a * Mathf.Deg2Rad) * r);
			var ty = (int)(Mathf.Sin(a * Mathf.Deg2Rad) * r);

			// Only spiral points outside the padded mask are tried.
			if (Mathf.Abs(tx) > maskWidth / 2 || Mathf.Abs(ty) > maskHeight / 2) {
				var c0 = (x0 + tx >> 3) + 512;
				var c1 = (x1 + tx >> 3) + 512;
				var d0 = (y0 + ty >> 3) + 512;
				var d1 = (y1 + ty >> 3) + 512;

				bool collision = false;
				// The scan covers cells from c0 up to, but not including, c1.
				for (int c = c0; !collision && c < c1; c++) {
					for (int d = d0; !collision && d < d1; d++) {
						if (table[c,d]) {
							collision = true;
						}
					}
				}

				if (!collision) {
					// put piece
					for (int c = c0; c < c1; c++) {
						for (int d = d0; d < d1; d++) {
							table[c,d] = true;
						}
					}

					if (blind) {
						// A blind scatter places the piece at once, visible.
						piece.SetPosition(new Vector3(tx / 100f, ty / 100f), ang);
						piece.opacity = 1f;
						return 0f;
					} else {
						Vector3 startPos = new Vector3(tx / 100f, ty / 100f, -1f);
						Vector3 targetPos = startPos;
						// The original z is read here, before the next line overwrites the
						// position.
						targetPos.z = piece.position.z;

						piece.position = startPos;
						piece.tr.localPosition = startPos;
						piece.opacity = 0f;
						// The collider stays off until OnFinal turns it back on.
						piece.collider.enabled = false;
						GKTween.Value(0.4f * timeScale, time)
							.From(piece.position.z)
							.To(-0.5f)
							.Tags("move-z-" + piece.index)
							.OnUpdate((float f) => {
								piece.position.z = f;
								piece.tr.localPosition = piece.position;
								piece.UpdateZ();
							})
							.OnComplete(() => {
								GKTween.Value(1f * timeScale, 0f)
									.From(0f)
									.To(1f)
									.OnUpdate((float f) => {
										piece.opacity = f;
										Vector3 np = (targetPos - startPos) * f + startPos;
										piece.position = np;
										piece.tr.localPosition = np;
										piece.UpdateZ();
										piece.UpdateAngle(ang % 360f);
									})
									.OnFinal(() => {
										piece.opacity = 1f;
										piece.collider.enabled = true;
									})
									.Tags("jigsaw-game")
									.Start();
							})
							.Tags("jigsaw-game")
							.Start();
					}

					// With timeScale 0.5 and time 1.2, the piece is done at 0.2 + 0.5 + 1.2 = 1.9.
					return 0.4f * timeScale + 1f * timeScale + time;
				}
			}

			// Each ring has 90 steps of 4 degrees, and the radius grows by 8 after each ring.
			a += 4;
			if (a >= 360) {
				a -= 360;
				r += 8;
			}
		}
	}

	private Piece[] pieces;
	private bool[,] table;
	private int maskWidth;
	private int maskHeight;
	/// <summary>
	/// r and a hold the spiral position between PutPiece calls.
	/// </summary>
	private int r;
	private int a;
	private float time;
	private float timeScale;
}
