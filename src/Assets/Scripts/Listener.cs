/*
 * Holds the host and connection numbers given at construction; UserData is never set here.
 */
using UnityEngine;

public class Listener
{
    public int Connection { get; private set; }
    public int Host { get; private set; }

    public UserData UserData { get; private set; }

    public Listener(int host, int con) { Host = host; Connection = con; }
}
