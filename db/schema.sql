-- Database FlutterNetwork: the tables that the server's jobs use, columns in the order that
-- DatabaseQueries reads them by index.
CREATE DATABASE IF NOT EXISTS FlutterNetwork;
USE FlutterNetwork;

CREATE TABLE IF NOT EXISTS accounts (
    ID INT AUTO_INCREMENT PRIMARY KEY,
    username VARCHAR(255) NOT NULL,
    password VARCHAR(255) NOT NULL,
    email VARCHAR(255) NOT NULL,
    banned INT NOT NULL DEFAULT 0,
    banner INT NOT NULL DEFAULT 0,
    verified INT NOT NULL DEFAULT 0,
    permissions INT NOT NULL DEFAULT 0,
    strikes INT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS account_verification_keys (
    ID INT PRIMARY KEY,
    verification_key VARCHAR(255) NOT NULL
);

CREATE TABLE IF NOT EXISTS friendships (
    id INT AUTO_INCREMENT PRIMARY KEY,
    sender_id INT NOT NULL,
    receiver_id INT NOT NULL
);

CREATE TABLE IF NOT EXISTS friend_requests (
    id INT AUTO_INCREMENT PRIMARY KEY,
    sender_id INT NOT NULL,
    receiver_id INT NOT NULL,
    message TEXT
);

CREATE TABLE IF NOT EXISTS character_profiles (
    id INT AUTO_INCREMENT PRIMARY KEY,
    user_id INT NOT NULL,
    name VARCHAR(255) NOT NULL,
    nickname TEXT,
    race TEXT,
    gender TEXT,
    age TEXT,
    alignment INT,
    personality_1 INT,
    personality_2 INT,
    personality_3 INT,
    body_type INT,
    body_form INT,
    height TEXT,
    weight TEXT,
    at_first_glance TEXT,
    skin_color TEXT,
    hair_color TEXT,
    l_eye_color TEXT,
    r_eye_color TEXT,
    profile_picture TEXT
);

CREATE TABLE IF NOT EXISTS chat_messages (
    id INT AUTO_INCREMENT PRIMARY KEY,
    message_index INT NOT NULL,
    receiver_type INT NOT NULL,
    receiver_id INT NOT NULL,
    sender_id INT NOT NULL,
    message_type INT NOT NULL,
    message_content TEXT
);

CREATE TABLE IF NOT EXISTS view_sections (
    id INT AUTO_INCREMENT PRIMARY KEY,
    name VARCHAR(255) NOT NULL,
    file_name VARCHAR(255) NOT NULL
);
