"""Stand-in for the JianDeng backend's manual update helper that the launcher's "手动更新后台" starts.

It records each start, one line with the time and the folder it runs in, in manual-update.log in
its working folder, and exits.
"""
import datetime
import os

with open("manual-update.log", "a", encoding="utf-8") as log:
    log.write("%s %s\n" % (datetime.datetime.now().isoformat(timespec="seconds"), os.getcwd()))
