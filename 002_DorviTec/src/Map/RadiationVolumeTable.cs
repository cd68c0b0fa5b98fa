/*
 * Holds radiation volumes as one text constant. Each "P" line gives a prefab path, and each "S" or
 * "B" line after it adds one volume to that prefab until the next "P". In this table, every S line
 * carries eight space-separated numbers and every B line nineteen. Several prefabs list identical
 * volumes under two paths, such as the underwater lab modules, the launch site entries, the two
 * shipping containers, and the trawler and ghost ship.
 */
namespace DorviTec.Map;

/// <summary>Radiation volumes per prefab: a "P" line names the prefab, each "S" (sphere) or "B" (box) line below it is one volume.</summary>
internal static class RadiationVolumeTable
{
	/// <summary>
	/// The text opens with a newline and ends each line with one, so splitting on newlines yields
	/// empty first and last pieces that a reader must skip. Two prefab paths contain a space, so a
	/// path is the whole rest of its P line, not its first token. Numbers use '.' as the decimal
	/// point and may be negative, so they need culture-invariant parsing. Some prefabs have a
	/// single volume and others have dozens.
	/// </summary>
	public const string Data =
		"\n" +
		"P assets/bundled/prefabs/autospawn/monument/arctic_bases/arctic_research_base_a.prefab\n" +
		"S 39.28 1.43 -7.07 17.3059 10 0.3 4 0\n" +
		"S 0 0 0 114.0205 2 0.2 4 0\n" +
		"S 15.277 0.304 22.952 17.3059 10 0.3 4 0\n" +
		"S 25.57 1.43 -7.07 17.3059 10 0.3 4 0\n" +
		"P assets/bundled/prefabs/autospawn/monument/large/airfield_1.prefab\n" +
		"S -8.3 16.64 25 175 10 0.2 4 0\n" +
		"P assets/bundled/prefabs/autospawn/monument/large/excavator_1.prefab\n" +
		"S 44.6 11 41.3 165.325 10 0.2 4 0\n" +
		"P assets/bundled/prefabs/autospawn/monument/large/military_tunnel_1.prefab\n" +
		"S -65.4 74.29 -30.02 10.5553 25 0.3 4 0\n" +
		"S -10.01 67.32 -65.39 10.5553 25 0.3 4 0\n" +
		"B 32.52 72.96 -71.31 3.316 0 -2.237 0 2.5 0 1.398 0 2.073 25 0.2 4 0 0 0 0\n" +
		"S 58.08 62.61 -67.99 7.5 25 0.3 4 0\n" +
		"S 51.25 50.37 6.31 6.7383 25 0.3 4 0\n" +
		"S 66 51.5 18.14 6.7383 25 0.3 4 0\n" +
		"S 133.88 46.71 50.77 13.3496 25 0.3 4 0\n" +
		"S -27.02 46.18 73.48 21.9034 25 0.3 4 0\n" +
		"S -110.7 30.93 128.36 29.66 25 0.3 4 0\n" +
		"S 40.74 30.93 134.04 29.66 25 0.3 4 0\n" +
		"S -61.34 59.683 30.32 10.0136 25 0.3 4 0\n" +
		"S -13.2 74.29 1.8 116.7744 10 0.2 4 0\n" +
		"S -84.64 46.65 99.84 20.1688 25 0.3 4 0\n" +
		"S -14.79 45.01 120.43 20.1688 25 0.3 4 0\n" +
		"S -58.35 41.91 120.43 20.1688 25 0.3 4 0\n" +
		"S 70.48 45.01 116.72 20.1688 25 0.3 4 0\n" +
		"S 94.1 45.01 91.71 20.1688 25 0.3 4 0\n" +
		"S 95.92 45.01 59.06 20.1688 25 0.3 4 0\n" +
		"S 15.2 45.01 120.43 20.1688 25 0.3 4 0\n" +
		"S -59.9 45.01 85 20.1688 25 0.3 4 0\n" +
		"S -14.25 56.78 29.8 20.1688 25 0.2 4 0\n" +
		"S -43.26 59.683 30.32 10.0136 25 0.3 4 0\n" +
		"S -50.65 59.683 13.31 10.0136 25 0.3 4 0\n" +
		"S 24.04 51.75 29.8 20.1688 25 0.2 4 0\n" +
		"S 54.92 44.28 33.62 20.1688 25 0.2 4 0\n" +
		"S 88.88 44.28 29.55 20.1688 25 0.2 4 0\n" +
		"B 119.88 45.69 66.68 6 0 0 0 2.5 0 0 0 15 25 0.2 4 0 0 0 0\n" +
		"S 77.4 44.28 -8.89 20.1688 25 0.2 4 0\n" +
		"S 66.2 51.12 -45.9 20.1688 25 0.2 4 0\n" +
		"P assets/bundled/prefabs/autospawn/monument/large/powerplant_1.prefab\n" +
		"S -25.73 15.4 -10.68 11.3973 25 0.4 4 0\n" +
		"S -38.73 15.4 -10.68 11.3973 25 0.4 4 0\n" +
		"S 38.4 3.64 3.07 21.1121 25 0.4 4 0\n" +
		"S 38.4 3.64 72.89 45.116 51 0.3 4 0\n" +
		"S -79.14 18.96 -12.18 9.1968 25 0.4 4 0\n" +
		"P assets/bundled/prefabs/autospawn/monument/large/trainyard_1.prefab\n" +
		"S 53.63 21.82 -13.95 17.3059 25 0.4 4 0\n" +
		"S 53.63 17.06 -13.95 17.3059 25 0.4 4 0\n" +
		"S 102.86 17.43 48.67 17.3059 25 0.4 4 0\n" +
		"S -41.26 35.94 38.79 17.3059 25 0.4 4 0\n" +
		"S 20.4 2.1 23.7 107.7573 10 0.2 4 0\n" +
		"P assets/bundled/prefabs/autospawn/monument/large/water_treatment_plant_1.prefab\n" +
		"S -57.329 2.89 -2.908 5.7727 25 0.1 4 0\n" +
		"S -4.4 56.44 -74.12 11.8656 25 0.1 4 0\n" +
		"S -55.25 12.69 -43.25 10.5777 25 0.1 4 0\n" +
		"S -33.86 12.69 -35.72 10.5777 25 0.1 4 0\n" +
		"S 66.411 7.888 -17.755 3.065 25 0.1 4 0\n" +
		"S 74.28 -4.87 28.36 6.7223 25 0.1 4 0\n" +
		"S 73.77 -7.03 46.79 5.3865 25 0.1 4 0\n" +
		"S 84.3 -6.83 62.41 6.4357 25 0.1 4 0\n" +
		"S 65.11 -6.83 98.17 7.2342 25 0.1 4 0\n" +
		"S 71.69 -6.06 139.87 8.297 25 0.1 4 0\n" +
		"S -42.49 -6.06 141.23 10.9721 25 0.1 4 0\n" +
		"S -89.06 -9.42 83.55 8.6809 25 0.1 4 0\n" +
		"P assets/bundled/prefabs/autospawn/monument/medium/nuclear_missile_silo.prefab\n" +
		"S 36.112 12.27 1.802 3.1191 80 0.3 4 0\n" +
		"S -16.1 20.5 0 33.6276 25 0.2 4 0\n" +
		"S 30.8 20.5 0 33.6276 25 0.2 4 0\n" +
		"S 63.9 20.5 18.8 33.6276 25 0.2 4 0\n" +
		"S 0 46 0 52.1625 10 0.2 4 0\n" +
		"P assets/bundled/prefabs/autospawn/monument/medium/radtown_small_3.prefab\n" +
		"S -33 19.86 40.73 8.323 10 0.5 4 0\n" +
		"S 22.6 18.04 4.03 10.0904 10 0.5 4 0\n" +
		"S 15.31 26.62 20.08 10.0904 10 0.5 4 0\n" +
		"S 0.56 26.62 28.2 10.0904 10 0.5 4 0\n" +
		"S -16.19 26.62 22.83 10.0904 10 0.5 4 0\n" +
		"S -29.64 25.09 13.45 10.0904 10 0.5 4 0\n" +
		"S -31.39 25.09 -11.18 10.0904 10 0.5 4 0\n" +
		"S -18.14 25.09 -17.68 10.0904 10 0.5 4 0\n" +
		"S -1.76 25.09 -20.43 10.0904 10 0.5 4 0\n" +
		"S 14.24 25.09 -15.18 10.0904 10 0.5 4 0\n" +
		"S 36.86 25.09 -11.56 10.0904 10 0.5 4 0\n" +
		"S 30.88 24.4 18.49 10.0904 10 0.5 4 0\n" +
		"S 43.87 24.4 18.1 10.0904 10 0.5 4 0\n" +
		"S 16.53 21.98 70.4 17.7609 10 0.5 4 0\n" +
		"S -3.8 19.86 4.6 60.2803 2 0.2 4 0\n" +
		"P assets/bundled/prefabs/autospawn/monument/roadside/radtown_1.prefab\n" +
		"S 25.41 -2.56 21.57 14.3816 10 0.2 4 0\n" +
		"S 36.535 -2.56 21.57 14.3816 10 0.2 4 0\n" +
		"S 0.57 3.1 18.63 12.0427 10 0.2 4 0\n" +
		"S -35.58 3.1 -20.86 15.1601 25 0.4 4 0\n" +
		"S -26.768 3.1 -20.86 15.1601 25 0.4 4 0\n" +
		"S -16.705 3.1 -20.86 15.1601 25 0.4 4 0\n" +
		"S -22.88 1.79 -0.77 5.7529 25 0.4 4 0\n" +
		"S 2.84 2.81 -18.56 8.7217 10 0.2 4 0\n" +
		"S 22.528 2.81 -16.31 8.7217 10 0.2 4 0\n" +
		"S 30.09 2.81 -16.31 8.7217 10 0.2 4 0\n" +
		"S 37.778 2.81 -16.31 8.7217 10 0.2 4 0\n" +
		"S 46.34 1.7 -16.31 11.0033 10 0.2 4 0\n" +
		"P assets/bundled/prefabs/autospawn/monument/small/satellite_dish.prefab\n" +
		"S 55.12 16.64 8 17.3059 10 0.3 4 0\n" +
		"S 30.4 3.99 -22.18 17.3059 10 0.3 4 0\n" +
		"S -55.83 13.97 5.82 15.087 10 0.3 4 0\n" +
		"S -12.31 10.37 -43.88 12.4411 10 0.3 4 0\n" +
		"S -0.31 6.2 -0.607 114.0205 2 0.2 4 0\n" +
		"S -27.68 0.98 19.1 17.3059 10 0.3 4 0\n" +
		"P assets/bundled/prefabs/autospawn/monument/small/sphere_tank.prefab\n" +
		"S 0 46.39 0.14 33.5645 10 0.2 4 0\n" +
		"P assets/bundled/prefabs/autospawn/monument/xlarge/launch_site_1.prefab\n" +
		"S 245.06 3 17.39 12 51 0.4 4 0\n" +
		"S 226.1 60.26 0.5 60 51 0.1 4 0\n" +
		"S -40.9 0 16 250 10 0.3 4 0\n" +
		"S 171.2 0 9.4 250 10 0.3 4 0\n" +
		"S -41.5 16.9 16.9 50 25 0.3 4 0\n" +
		"S 25.49 74.97 -65.66 11 51 0.4 4 0\n" +
		"S 2.953 74.962 93.158 11 51 0.4 4 0\n" +
		"S -179.034 68.962 47.578 11 51 0.4 4 0\n" +
		"S -173.24 68.95 -66.47 11 51 0.4 4 0\n" +
		"S 245.06 3 -17.65 12 51 0.4 4 0\n" +
		"S 203.61 3 17.39 12 51 0.4 4 0\n" +
		"S 203.61 3 -17.65 12 51 0.4 4 0\n" +
		"S 206.24 0.38 0.15 24 51 0.4 4 0\n" +
		"S 237.8 0.38 0.15 24 51 0.4 4 0\n" +
		"P assets/bundled/prefabs/autospawn/tunnel-entrance/entrance_bunker_c.prefab\n" +
		"S -7.614 -7.03 10.449 6 25 0.2 4 0\n" +
		"P assets/bundled/prefabs/autospawn/underwater-lab-segment/module_1200x1200_1way.prefab\n" +
		"S -4.136 0 -0.057 1.733 51 0.2 4 0\n" +
		"S -4.136 0 -1.932 1.733 51 0.2 4 0\n" +
		"S -4.136 0 -3.682 1.733 51 0.2 4 0\n" +
		"P assets/bundled/prefabs/autospawn/underwater-lab-segment/module_1500x1500_ladder.prefab\n" +
		"S -4.321 0 -4.156 3 51 0.2 4 0\n" +
		"S -4.321 0 -0.28 3 51 0.2 4 0\n" +
		"S -4.321 0 3.97 3 51 0.2 4 0\n" +
		"P assets/bundled/prefabs/autospawn/underwater-lab-segment/module_900x900_3way.prefab\n" +
		"S 0 0 0.491 5 51 0.2 4 0\n" +
		"P assets/bundled/prefabs/modding/radiation/radiation_cube_high.prefab\n" +
		"B 0 0 0 0.5 0 0 0 0.5 0 0 0 0.5 51 0.2 4 0 0 0 0\n" +
		"P assets/bundled/prefabs/modding/radiation/radiation_cube_low.prefab\n" +
		"B 0 0 0 0.5 0 0 0 0.5 0 0 0 0.5 10 0.2 4 0 0 0 0\n" +
		"P assets/bundled/prefabs/modding/radiation/radiation_cube_med.prefab\n" +
		"B 0 0 0 0.5 0 0 0 0.5 0 0 0 0.5 25 0.2 4 0 0 0 0\n" +
		"P assets/bundled/prefabs/modding/radiation/radiation_cube_minimal.prefab\n" +
		"B 0 0 0 0.5 0 0 0 0.5 0 0 0 0.5 2 0.2 4 0 0 0 0\n" +
		"P assets/bundled/prefabs/modding/radiation/radiation_high.prefab\n" +
		"S 0 0 0 5 51 0.2 4 0\n" +
		"P assets/bundled/prefabs/modding/radiation/radiation_low.prefab\n" +
		"S 0 0 0 5 10 0.2 4 0\n" +
		"P assets/bundled/prefabs/modding/radiation/radiation_med.prefab\n" +
		"S 0 0 0 5 25 0.2 4 0\n" +
		"P assets/bundled/prefabs/modding/radiation/radiation_minimal.prefab\n" +
		"S 0 0 0 5 2 0.2 4 0\n" +
		"P assets/content/props/shipping_containers/dynamic_container_style_1.prefab\n" +
		"S 0.135 1.442 0 2 10 0.4 4 0\n" +
		"S 3.008 1.442 0 2 10 0.4 4 0\n" +
		"S -3.242 1.442 0 2 10 0.4 4 0\n" +
		"P assets/content/props/shipping_containers/harbor_dynamic_container.prefab\n" +
		"S 0.135 1.442 0 2 10 0.4 4 0\n" +
		"S 3.008 1.442 0 2 10 0.4 4 0\n" +
		"S -3.242 1.442 0 2 10 0.4 4 0\n" +
		"P assets/content/structures/radiation/radiationbox.prefab\n" +
		"B 0 0 0 0.5 0 0 0 0.5 0 0 0 0.5 10 0.1 4 0 0 0 0\n" +
		"P assets/content/structures/radiation/radiationsphere.prefab\n" +
		"S 0 0 0 17.3059 10 0.1 4 0\n" +
		"P assets/content/structures/ship_trawler/trawler_d variant.prefab\n" +
		"S 11.976 3.979 0.051 2 10 0.4 4 0\n" +
		"S 14.849 3.979 0.051 2 10 0.4 4 0\n" +
		"S 8.599 3.979 0.051 2 10 0.4 4 0\n" +
		"P assets/content/structures/underwater_labs/module_1200x1200_1way.prefab\n" +
		"S -4.136 0 -0.057 1.733 51 0.2 4 0\n" +
		"S -4.136 0 -1.932 1.733 51 0.2 4 0\n" +
		"S -4.136 0 -3.682 1.733 51 0.2 4 0\n" +
		"P assets/content/structures/underwater_labs/module_1500x1500_ladder.prefab\n" +
		"S -4.321 0 -4.156 3 51 0.2 4 0\n" +
		"S -4.321 0 -0.28 3 51 0.2 4 0\n" +
		"S -4.321 0 3.97 3 51 0.2 4 0\n" +
		"P assets/content/structures/underwater_labs/module_900x900_3way.prefab\n" +
		"S 0 0 0.491 5 51 0.2 4 0\n" +
		"P assets/prefabs/deployable/playerioents/sprinkler/electric.sprinkler.deployed.prefab\n" +
		"S 0 0.3 0 2.3 15 0.25 82 -0.3\n" +
		"P assets/prefabs/io/electric/generators/twotierradiationbox.prefab\n" +
		"B 0 0 0 0.5 0 0 0 0.5 0 0 0 0.5 10 1 4 0 0 0 0\n" +
		"B 0 0 0 0.5 0 0 0 0.5 0 0 0 0.5 10 0.5 4 0 0 0 0\n" +
		"P assets/prefabs/io/electric/generators/twotierradiationsphere.prefab\n" +
		"S 0 0 0 0.5 10 1 4 0\n" +
		"S 0 0 0 0.5 10 0.5 4 0\n" +
		"P assets/prefabs/misc/ghostships/ghostship_d.prefab\n" +
		"S 11.976 3.979 0.051 2 10 0.4 4 0\n" +
		"S 14.849 3.979 0.051 2 10 0.4 4 0\n" +
		"S 8.599 3.979 0.051 2 10 0.4 4 0\n" +
		"P assets/prefabs/misc/underwaterlabsdwelling/underwaterlab_dwelling_600_corner_a.prefab\n" +
		"S 0.072 0.855 0.173 3 51 0.2 4 0\n" +
		"P assets/prefabs/missions/portal/minedungeon.prefab\n" +
		"S 0 0 0 60 2 0.05 4 0\n" +
		"P assets/prefabs/missions/portal/xmasgingerbreaddungeon.prefab\n" +
		"S 0 0 0 75 2 0.05 4 0\n" +
		"P assets/prefabs/satellitecrash/satellite_remains.entity.prefab\n" +
		"S 0 0 0 10 51 0.5 4 0\n" +
		"P assets/scenes/prefabs/launch site/launchsite/radiation.prefab\n" +
		"S 245.06 3 17.39 12 51 0.4 4 0\n" +
		"S 226.1 60.26 0.5 60 51 0.1 4 0\n" +
		"S -40.9 0 16 250 10 0.3 4 0\n" +
		"S 171.2 0 9.4 250 10 0.3 4 0\n" +
		"S -41.5 16.9 16.9 50 25 0.3 4 0\n" +
		"S 25.49 74.97 -65.66 11 51 0.4 4 0\n" +
		"S 2.953 74.962 93.158 11 51 0.4 4 0\n" +
		"S -179.034 68.962 47.578 11 51 0.4 4 0\n" +
		"S -173.24 68.95 -66.47 11 51 0.4 4 0\n" +
		"S 245.06 3 -17.65 12 51 0.4 4 0\n" +
		"S 203.61 3 17.39 12 51 0.4 4 0\n" +
		"S 203.61 3 -17.65 12 51 0.4 4 0\n" +
		"S 206.24 0.38 0.15 24 51 0.4 4 0\n" +
		"S 237.8 0.38 0.15 24 51 0.4 4 0\n";
}
