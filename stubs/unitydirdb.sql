-- Stand-in for the Cisco Unity Connection server's databases, for PostgreSQL: the directory database unitydirdb
-- (tables named like the views that MessageManager reads), its mailstore unitymbxdb1 as a schema, the stored
-- procedures that change a notification device's active state, and sample users, mailboxes and devices.
CREATE TABLE vw_subscriber (objectid text PRIMARY KEY, alias text UNIQUE, displayname text, smtpaddress text);
CREATE TABLE vw_mailboxstoremap (objectid text PRIMARY KEY, maildatabase text);
CREATE TABLE vw_mailbox (userobjectid text, mailboxid text, mailboxstoreobjectid text);
CREATE TABLE vw_notificationdevice (objectid text PRIMARY KEY, subscriberobjectid text, type integer, devicename text, active integer);

CREATE SCHEMA unitymbxdb1;
CREATE TABLE unitymbxdb1.vw_mailbox (mailboxobjectid text PRIMARY KEY, bytesize bigint, receive bigint);
CREATE TABLE unitymbxdb1.vw_message (messageobjectid text PRIMARY KEY);

-- each procedure changes the devices of its own type only
CREATE PROCEDURE csp_notificationdeviceconversationmodify("pObjectID" text, "pActive" boolean) LANGUAGE sql
  AS $$ UPDATE vw_notificationdevice SET active = "pActive"::int WHERE objectid = "pObjectID" AND type = 1 $$;
CREATE PROCEDURE csp_notificationdevicepagermodify("pObjectID" text, "pActive" boolean) LANGUAGE sql
  AS $$ UPDATE vw_notificationdevice SET active = "pActive"::int WHERE objectid = "pObjectID" AND type = 2 $$;
CREATE PROCEDURE csp_notificationdevicesmtpmodify("pObjectID" text, "pActive" boolean) LANGUAGE sql
  AS $$ UPDATE vw_notificationdevice SET active = "pActive"::int WHERE objectid = "pObjectID" AND type = 4 $$;
CREATE PROCEDURE csp_notificationdevicesmsmodify("pObjectID" text, "pActive" boolean) LANGUAGE sql
  AS $$ UPDATE vw_notificationdevice SET active = "pActive"::int WHERE objectid = "pObjectID" AND type = 5 $$;
CREATE PROCEDURE csp_notificationdevicehtmlmodify("pObjectID" text, "pActive" boolean) LANGUAGE sql
  AS $$ UPDATE vw_notificationdevice SET active = "pActive"::int WHERE objectid = "pObjectID" AND type = 8 $$;

INSERT INTO vw_mailboxstoremap VALUES ('store-1', 'unitymbxdb1');
INSERT INTO vw_subscriber VALUES
  ('user-jsmith', 'jsmith', 'John Smith', 'jsmith@connection.example'),
  ('user-mjones', 'mjones', 'Mary Jones', 'mjones@connection.example');
INSERT INTO vw_mailbox VALUES ('user-jsmith', 'mbx-jsmith', 'store-1'), ('user-mjones', 'mbx-mjones', 'store-1');
INSERT INTO vw_notificationdevice VALUES
  ('dev-jsmith-phone', 'user-jsmith', 1, 'Home Phone', 1),
  ('dev-jsmith-pager', 'user-jsmith', 2, 'Pager', 1),
  ('dev-jsmith-smtp', 'user-jsmith', 4, 'SMTP', 0),
  ('dev-jsmith-html', 'user-jsmith', 8, 'HTML', 1),
  ('dev-jsmith-unknown', 'user-jsmith', 0, 'Unknown', 1);
-- bytesize is the mailbox's size, receive its receive limit (below 0: unlimited)
INSERT INTO unitymbxdb1.vw_mailbox VALUES
  ('mbx-jsmith', 1000, 5000000),
  ('mbx-mjones', 5000000, 5000000),
  ('mbx-unlimited', 2146000000, -1),
  ('mbx-unlimited-full', 2147483000, -1);
INSERT INTO unitymbxdb1.vw_message VALUES ('msg-stored-1');
