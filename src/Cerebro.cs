/*
 * A static holder for a bundle id with entry points for initialization and local notifications.
 */
using UnityEngine;

public class Cerebro {
    public static string bundleid;

    public static void Init(string bundleid){
    }

    public static void ScheduleLocalNotification(string body, float hours){
    }
}
